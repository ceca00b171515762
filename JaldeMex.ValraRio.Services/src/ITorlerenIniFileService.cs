using ArchestrA.Visualization.Client.Application;
using JaldeMex.Common.IniFile;

namespace JaldeMex.ValraRio.Services
{
    /// <summary>
    /// The installation's Torleren.ini as an IDE service: its state, its folders and its values.
    /// </summary>
    public interface ITorlerenIniFileService : IExtension
    {
        bool IniNotFound { get; }

        bool InvalidPermissionsTorlerenIni { get; }

        bool InvalidInifile { get; }

        string IniPath { get; }

        IIniFile IniFile { get; }

        string UserDirectory { get; }

        string BinDirectory { get; }

        string ConfigDirectory { get; }

        string LogDirectory { get; }
    }
}
