/*
 * Hands out one ISystem per system directory, keyed by its full path, so calls with the same or an
 * equivalent relative path get the same instance. A lock-free lookup serves the common case, and
 * creation happens under a lock so that two threads cannot build separate systems for one path.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Text;

using JaldeMex.Common.FileWatcher;
using JaldeMex.Common.ThrowHelper;

namespace JaldeMex.SCADASystem;

public static class SystemFactory
{
    private static readonly ConcurrentDictionary<string, ISystem> systems = new ConcurrentDictionary<string, ISystem>();
    private static readonly object Lock = new object();

    public static ISystem CreateSystem(
        string systemPath,
        IEnumerable<IEntityDefinition> entityDefinitions,
        string binPath,
        string configPath,
        Encoding encoding,
        IFileWatcherFactory fileWatcherFactory,
        List<string>? specialProjects = null)
    {
        ThrowHelper.ThrowIfArgumentNull(systemPath, nameof(systemPath));
        ThrowHelper.ThrowIfArgumentNull(entityDefinitions, nameof(entityDefinitions));
        ThrowHelper.ThrowIfArgumentNull(encoding, nameof(encoding));

        ISystem? ret;

        if (systems.TryGetValue(Path.GetFullPath(systemPath), out ret))
        {
            return ret;
        }
        
        lock (Lock)
        {
            // Checked again under the lock because another thread may have added the system
            // between the first lookup and taking the lock.
            if (systems.TryGetValue(Path.GetFullPath(systemPath), out ret))
            {
                return ret;
            }
            
            // A null specialProjects becomes an empty list.
            ret = new TorlerenSystem(Path.GetFullPath(systemPath), entityDefinitions, binPath, configPath,
                new DbfDataAccessFactory(encoding), fileWatcherFactory, specialProjects ?? new List<string>());

            if (systems.TryAdd(Path.GetFullPath(systemPath), ret))
            {
                return ret;
            }

            ThrowHelper.ThrowInvalidOperation("bug");
        }

        return null;
    }
}
