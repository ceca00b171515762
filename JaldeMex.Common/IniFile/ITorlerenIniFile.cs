namespace JaldeMex.Common.IniFile
{
    /// <summary>
    /// The installation's Torleren.ini: where it is, whether it could be read, and the folders it names.
    /// </summary>
    public interface ITorlerenIniFile
    {
        string IniPath { get; }

        bool IniNotFound { get; }

        bool InvalidPermissionsTorlerenIni { get; }

        bool InvalidInifile { get; }

        string BinDirectory { get; }

        string UserDirectory { get; }

        string ConfigDirectory { get; }

        string LogDirectory { get; }

        IniFile IniFile { get; }
    }
}
