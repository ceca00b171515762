/*
 * Each instance gets its own GUID-named directory, so tests do not share files; File returns a
 * path inside it.
 */
using System;
using System.IO;

namespace Configurator.Tests
{
    /// <summary>
    /// A fresh folder under the temp path, deleted after the test.
    /// </summary>
    internal sealed class TempFolder : IDisposable
    {
        public TempFolder()
        {
            this.Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "cfgtest-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(this.Path);
        }

        public string Path { get; }

        public string File(string name, string content = null)
        {
            var path = System.IO.Path.Combine(this.Path, name);
            // Without content no file is written, so the caller gets a path the code under test
            // must create itself.
            if (content != null)
            {
                System.IO.File.WriteAllText(path, content);
            }

            return path;
        }

        public void Dispose()
        {
            // Recursive delete removes whatever the test left behind.
            Directory.Delete(this.Path, true);
        }
    }
}
