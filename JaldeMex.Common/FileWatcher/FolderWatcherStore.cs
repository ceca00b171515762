/*
 * Lets several watchers on the same folder share one FileSystemWatcher by counting references per
 * folder. Acquire turns the folder into a full path without trailing separators and adds the
 * recursion flag, so "C:\Data\" and "C:\Data" share one watcher, while a recursive and a
 * non-recursive watch on it get separate ones. Each Acquire must be matched by exactly one
 * Release. Both run under one lock, so a watcher cannot be stopped while another caller is
 * acquiring it. The shared watcher passes its four events on to every subscriber.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace JaldeMex.Common.FileWatcher
{
    /// <summary>
    /// Shares one FileSystemWatcher per folder (and recursion mode) between all the watchers on it; the
    /// folder watcher stops when its last watcher is disposed.
    /// </summary>
    public class FolderWatcherStore
    {
        private readonly object sync = new object();
        /// <summary>
        /// Keys ignore case, so paths that differ only in letter case share one watcher.
        /// </summary>
        private readonly Dictionary<string, FolderWatcher> folders = new Dictionary<string, FolderWatcher>(StringComparer.OrdinalIgnoreCase);

        internal FolderWatcher Acquire(string folder, bool recursive)
        {
            string fullPath = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            // The flag prints as "True" or "False", giving keys such as "C:\Data|True".
            string key = fullPath + "|" + recursive;
            lock (this.sync)
            {
                if (!this.folders.TryGetValue(key, out FolderWatcher watcher))
                {
                    // The system watcher starts raising events here, inside the store lock, before
                    // the caller has subscribed.
                    watcher = new FolderWatcher(this, key, fullPath, recursive);
                    this.folders[key] = watcher;
                }

                // References is changed only under the store lock, here and in Release.
                watcher.References++;
                return watcher;
            }
        }

        internal void Release(FolderWatcher watcher)
        {
            lock (this.sync)
            {
                // The entry is removed before the watcher stops, so a later Acquire of the same
                // key builds a new watcher instead of getting a disposed one.
                if (--watcher.References == 0)
                {
                    this.folders.Remove(watcher.Key);
                    watcher.Stop();
                }
            }
        }

        internal sealed class FolderWatcher
        {
            private readonly FileSystemWatcher systemWatcher;
            private readonly FolderWatcherStore store;

            public FolderWatcher(FolderWatcherStore store, string key, string path, bool recursive)
            {
                this.store = store;
                this.Key = key;
                this.systemWatcher = new FileSystemWatcher(path)
                {
                    IncludeSubdirectories = recursive,
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite | NotifyFilters.Size,
                };
                // Each handler passes the system watcher's event on with the original sender; with
                // no subscribers the event is dropped.
                this.systemWatcher.Changed += (s, e) => this.Changed?.Invoke(s, e);
                this.systemWatcher.Created += (s, e) => this.Created?.Invoke(s, e);
                this.systemWatcher.Deleted += (s, e) => this.Deleted?.Invoke(s, e);
                this.systemWatcher.Renamed += (s, e) => this.Renamed?.Invoke(s, e);
                this.systemWatcher.EnableRaisingEvents = true;
            }

            public event FileSystemEventHandler Changed;

            public event FileSystemEventHandler Created;

            public event FileSystemEventHandler Deleted;

            public event RenamedEventHandler Renamed;

            public string Key { get; }

            public int References { get; set; }

            public void Release()
            {
                // Goes through the store so the count and the dictionary change together under its
                // lock.
                this.store.Release(this);
            }

            public void Stop()
            {
                // Events are switched off before disposing, so no new event is raised on a watcher
                // that is being torn down.
                this.systemWatcher.EnableRaisingEvents = false;
                this.systemWatcher.Dispose();
            }
        }
    }
}
