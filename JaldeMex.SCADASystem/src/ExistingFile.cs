namespace JaldeMex.SCADASystem
{
    using System;
    using System.IO;
    using System.Linq;

    /// <summary>
    /// Table files are named in either case (MASTER.DBF, changes.DBF, ScadaHelp.dbf, VARIABLE.DBF): on a
    /// case-sensitive file system the file that exists is used whatever the case of its name.
    /// </summary>
    internal static class ExistingFile
    {
        /// <summary>The path itself when it exists (or its folder does not), else the folder's file whose name matches ignoring case.</summary>
        internal static string Resolve(string path)
        {
            string directory = Path.GetDirectoryName(path);
            if (File.Exists(path) || string.IsNullOrEmpty(directory) || !Directory.Exists(directory))
            {
                return path;
            }

            string name = Path.GetFileName(path);
            return Directory.EnumerateFiles(directory).FirstOrDefault(f => string.Equals(Path.GetFileName(f), name, StringComparison.OrdinalIgnoreCase)) ?? path;
        }
    }
}
