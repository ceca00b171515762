using System;
using System.IO;

namespace JaldeMex.Common.FileWatcher
{
    /// <summary>
    /// Makes watchers that share the folder watchers of one store. File names match without regard to
    /// case, as on Windows.
    /// </summary>
    public class FileWatcherFactory : IFileWatcherFactory
    {
        private readonly FolderWatcherStore store;

        public FileWatcherFactory(FolderWatcherStore store)
        {
            ThrowHelper.ThrowHelper.ThrowIfArgumentNull(store, nameof(store));
            this.store = store;
        }

        public IWatcher CreateFileWatcher(string currentPath, string watchFile)
        {
            ThrowHelper.ThrowHelper.ThrowIfArgumentNullOrWhiteSpace(watchFile, nameof(watchFile));
            return new Watcher(this.store.Acquire(currentPath, false), Path.GetFileName(watchFile));
        }

        public IWatcher CreateFileWatcher(string path, bool recursive)
        {
            return new Watcher(this.store.Acquire(path, recursive), null);
        }

        private sealed class Watcher : IWatcher
        {
            private readonly FolderWatcherStore.FolderWatcher folder;
            private readonly string fileName;
            private bool disposed;

            public Watcher(FolderWatcherStore.FolderWatcher folder, string fileName)
            {
                this.folder = folder;
                this.fileName = fileName;
                folder.Changed += this.OnChanged;
                folder.Created += this.OnCreated;
                folder.Deleted += this.OnDeleted;
                folder.Renamed += this.OnRenamed;
            }

            public event FileSystemEventHandler Changed;

            public event FileSystemEventHandler Created;

            public event FileSystemEventHandler Deleted;

            public event RenamedEventHandler Renamed;

            public void Dispose()
            {
                if (this.disposed)
                {
                    return;
                }

                this.disposed = true;
                this.folder.Changed -= this.OnChanged;
                this.folder.Created -= this.OnCreated;
                this.folder.Deleted -= this.OnDeleted;
                this.folder.Renamed -= this.OnRenamed;
                this.folder.Release();
            }

            private bool Matches(string path)
            {
                return this.fileName == null || string.Equals(Path.GetFileName(path), this.fileName, StringComparison.OrdinalIgnoreCase);
            }

            private void OnChanged(object sender, FileSystemEventArgs e)
            {
                if (this.Matches(e.FullPath))
                {
                    this.Changed?.Invoke(this, e);
                }
            }

            private void OnCreated(object sender, FileSystemEventArgs e)
            {
                if (this.Matches(e.FullPath))
                {
                    this.Created?.Invoke(this, e);
                }
            }

            private void OnDeleted(object sender, FileSystemEventArgs e)
            {
                if (this.Matches(e.FullPath))
                {
                    this.Deleted?.Invoke(this, e);
                }
            }

            private void OnRenamed(object sender, RenamedEventArgs e)
            {
                if (this.Matches(e.FullPath) || this.Matches(e.OldFullPath))
                {
                    this.Renamed?.Invoke(this, e);
                }
            }
        }
    }
}
