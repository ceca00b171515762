using System.Diagnostics;
using System.IO;

namespace JaldeMex.Common.Util
{
    /// <summary>Launches Windows programs.</summary>
    public static class Windows
    {
        /// <summary>Starts the program of the directory with the arguments through the shell.</summary>
        public static Process LaunchApp(string directory, string fileName, string arguments)
        {
            return Process.Start(new ProcessStartInfo(Path.Combine(directory, fileName), arguments) { UseShellExecute = true });
        }
    }
}
