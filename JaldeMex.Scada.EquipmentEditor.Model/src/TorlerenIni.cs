using System;
using System.IO;
using System.Text;

namespace JaldeMex.Scada.EquipmentEditor.Model
{
    /// <summary>
    /// The settings file Torleren.ini: the product folders of [CTEDIT] and the editor's options.
    /// Every read goes to the file, so changes by other tools are seen at once.
    /// </summary>
    public class TorlerenIni
    {
        public TorlerenIni()
        {
            IniPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Torleren.ini");
        }

        public string IniPath { get; set; }

        public string BinPath => ReadParameter("CTEDIT", "BIN");

        public string LogsPath => ReadParameter("CTEDIT", "LOGS");

        public string ConfigPath => ReadParameter("CTEDIT", "CONFIG");

        /// <summary>
        /// DBF text is in the OEM code page only when [CTEDIT] AnsiToOem is exactly "1".
        /// </summary>
        public bool AnsiToOEM => ReadParameter("CTEDIT", "AnsiToOem") == "1";

        /// <summary>
        /// [GENERAL] TagStartDigit = 1 lets tag names begin with a digit.
        /// </summary>
        public bool IsTagStartDigitSet => ReadParameter("GENERAL", "TagStartDigit") == "1";

        /// <summary>
        /// The ini path the native layer resolves; throws an ExternalException when there is none.
        /// </summary>
        public string FindIniPath()
        {
            return NativeMethods.GetTorlerenIniFilePath();
        }

        /// <summary>
        /// Section and key ignore case; a missing file, section or key gives an empty string.
        /// </summary>
        public string ReadParameter(string section, string key)
        {
            if (!File.Exists(IniPath))
            {
                return string.Empty;
            }

            var inSection = false;
            foreach (var raw in File.ReadAllLines(IniPath, Encoding.Default))
            {
                var line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    inSection = line.Substring(1, line.Length - 2).Trim().Equals(section, StringComparison.OrdinalIgnoreCase);
                    continue;
                }

                var equals = line.IndexOf('=');
                if (inSection && equals > 0 && !line.StartsWith(";")
                    && line.Substring(0, equals).Trim().Equals(key, StringComparison.OrdinalIgnoreCase))
                {
                    return line.Substring(equals + 1).Trim();
                }
            }

            return string.Empty;
        }
    }
}
