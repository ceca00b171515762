namespace Torleren.Platform.Synchronization
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Text;
    using System.Threading;

    /// <summary>
    /// Runs code under a machine-wide name: the first holder of the name runs the first delegate
    /// and holds the name until it returns; any other caller meanwhile, in this process or another,
    /// runs the second. On Windows the name is a named mutex; elsewhere (where Mono's named mutexes
    /// are per process) it is an exclusive lock on a file in the temp folder.
    /// </summary>
    public static class MutexLocker
    {
        private static readonly HashSet<string> HeldNames = new HashSet<string>();

        public static void Run(string name, Action first, Action other)
        {
            Run(name, first, other, null);
        }

        /// <summary>
        /// <paramref name="abandoned"/> runs, before <paramref name="first"/>, when the name was left
        /// held by a process that ended without releasing it.
        /// </summary>
        public static void Run(string name, Action first, Action other, Action abandoned)
        {
            lock (HeldNames)
            {
                if (!HeldNames.Add(name))
                {
                    other();
                    return;
                }
            }

            try
            {
                if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                {
                    RunWithMutex(name, first, other, abandoned);
                }
                else
                {
                    RunWithLockFile(name, first, other, abandoned);
                }
            }
            finally
            {
                lock (HeldNames)
                {
                    HeldNames.Remove(name);
                }
            }
        }

        private static void RunWithMutex(string name, Action first, Action other, Action abandoned)
        {
            using (var mutex = new Mutex(false, name))
            {
                bool owned;
                try
                {
                    owned = mutex.WaitOne(0);
                }
                catch (AbandonedMutexException)
                {
                    owned = true;
                    abandoned?.Invoke();
                }

                if (!owned)
                {
                    other();
                    return;
                }

                try
                {
                    first();
                }
                finally
                {
                    mutex.ReleaseMutex();
                }
            }
        }

        private static void RunWithLockFile(string name, Action first, Action other, Action abandoned)
        {
            var safeName = new StringBuilder();
            foreach (char c in name)
            {
                safeName.Append(char.IsLetterOrDigit(c) || c == '.' || c == '-' ? c : '_');
            }

            string path = Path.Combine(Path.GetTempPath(), "Torleren.Mutex." + safeName + ".lock");
            using (var file = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite | FileShare.Delete))
            {
                try
                {
                    file.Lock(0, 1);
                }
                catch (IOException)
                {
                    other();
                    return;
                }

                try
                {
                    // The holder's process id stays in the file while it holds the name, so a file
                    // found non-empty was left by a holder that ended without releasing.
                    if (file.Length > 0)
                    {
                        abandoned?.Invoke();
                    }

                    file.SetLength(0);
                    byte[] id = Encoding.ASCII.GetBytes(Process.GetCurrentProcess().Id.ToString());
                    file.Write(id, 0, id.Length);
                    file.Flush();
                    first();
                }
                finally
                {
                    file.SetLength(0);
                    file.Unlock(0, 1);
                }
            }
        }
    }
}
