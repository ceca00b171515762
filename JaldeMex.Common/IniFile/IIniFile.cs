namespace JaldeMex.Common.IniFile
{
    /// <summary>An ini file that can be read and written key by key.</summary>
    public interface IIniFile
    {
        string Path { get; }

        string GetString(string section, string key, string defaultValue);

        bool GetBoolean(string section, string key, bool defaultValue);

        void SetString(string section, string key, string value);
    }
}
