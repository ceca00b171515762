using System;
using System.IO;

namespace JaldeMex.Common.FileWatcher
{
    /// <summary>
    /// Reports changes to one file, or to everything under a folder.
    /// </summary>
    public interface IWatcher : IDisposable
    {
        event FileSystemEventHandler Changed;

        event FileSystemEventHandler Created;

        event FileSystemEventHandler Deleted;

        event RenamedEventHandler Renamed;
    }

    public interface IFileWatcherFactory
    {
        /// <summary>Watches one file (a name, or a full path) inside <paramref name="currentPath"/>.</summary>
        IWatcher CreateFileWatcher(string currentPath, string watchFile);

        /// <summary>Watches every file in a folder, and in its subfolders when <paramref name="recursive"/> is set.</summary>
        IWatcher CreateFileWatcher(string path, bool recursive);
    }
}
