using System.ComponentModel.Composition;
using ArchestrA.Visualization.Client.Application;
using ArchestrA.Visualization.Client.Common;
using JaldeMex.Common.IniFile;

namespace JaldeMex.ValraRio.Services
{
    /// <summary>
    /// A pass-through over ITorlerenIniFile. Every property reads the wrapped instance on each call,
    /// so no value is cached here.
    /// </summary>
    public class TorlerenIniFileService : ITorlerenIniFileService
    {
        /// <summary>
        /// Supplied by MEF through the importing constructor. A null import throws at construction.
        /// </summary>
        private readonly ITorlerenIniFile torlerenIniFile;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="torlerenIniFile">Torleren INI file</param>
        [ImportingConstructor]
        public TorlerenIniFileService(ITorlerenIniFile torlerenIniFile)
        {
            // TorlerenIniFile class wrapper service
            ThrowHelper.ThrowIfArgumentNull(torlerenIniFile, nameof(torlerenIniFile));

            this.torlerenIniFile = torlerenIniFile;
        }

         /// <summary>
         /// Gets the extension type name for extension discovery.
         /// </summary>
         public string ExtensionTypeName
        {
            get
            {
                // Returns the class name, so renaming the class changes the name used for
                // discovery.
                return nameof(TorlerenIniFileService);
            }
        }
       
        /// <summary>
        /// Flag to determine existence of Ini file
        /// </summary>
        public bool IniNotFound
        {
            get
            {
                return this.torlerenIniFile.IniNotFound;
            }
        }

        /// <summary>
        /// Flag to determine permission of reading Torleren.ini file
        /// </summary>
        public bool InvalidPermissionsTorlerenIni
        {
            get
            {
                return this.torlerenIniFile.InvalidPermissionsTorlerenIni;
            }
        }

        /// <summary>
        /// Flag to determine validity of Ini file
        /// </summary>
        public bool InvalidInifile
        {
            get
            {
                return this.torlerenIniFile.InvalidInifile;
            }
        }

        /// <summary>
        /// File path of Torleren Ini file
        /// </summary>
        public string IniPath
        {
            get
            {
                return this.torlerenIniFile.IniPath;
            }
        }

        /// <summary>
        /// Gets the IniFile instance
        /// </summary>
        public IIniFile IniFile
        {
            get
            {
                // GraphicsEditorWrapper passes this instance's Path to the editor with the -I
                // argument.
                return this.torlerenIniFile.IniFile;
            }
        }

        /// <summary>
        /// Gets the user directory from Torleren.ini file
        /// </summary>
        public string UserDirectory
        {
            get
            {
                return this.torlerenIniFile.UserDirectory;
            }
        }

        /// <summary>
        /// Gets the directory of Torleren Executables
        /// </summary>
        public string BinDirectory
        {
            get
            {
                return this.torlerenIniFile.BinDirectory;
            }
        }

        /// <summary>
        /// Gets the directory of Torleren Configure Project
        /// </summary>
        public string ConfigDirectory
        {
            get
            {
                return this.torlerenIniFile.ConfigDirectory;
            }
        }
        
        /// <summary>
        /// Gets the directory of Torleren Log file directory
        /// </summary>
        public string LogDirectory
        {
            get
            {
                return this.torlerenIniFile.LogDirectory;
            }
        }
    }
}
