/*
 * Builds temporary project folders, loads them into the native compiler's tables and checks what a
 * graphics compile does. The checks cover the up-to-date test, copying displays from included
 * projects, removing orphaned display files, writing metadata and config, and the messages raised
 * for bad navigation or symbol references. Each test calls Project for every folder, then Load
 * with the includes first, then compiles and reads the compiler's message buffer. Dispose frees
 * the unmanaged tables and deletes the temporary root.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Xunit;

namespace MixedMode.Tests
{
    /// <summary>
    /// Plays the native project compiler: fills the include and master tables for the project
    /// folders a test makes, then calls the graphics step (026) as the compiler does.
    /// </summary>
    public unsafe class GraphicsCompilerTests : IDisposable
    {
        /// <summary>
        /// This table id is passed both to SymAdd and to the compiler as its master symbol table,
        /// so the names added in Load are the ones the compiler looks up.
        /// </summary>
        private const int MasterSym = 7;
        /// <summary>
        /// Each test instance gets its own folder under the temp path, so tests share no project
        /// files. Dispose deletes it recursively.
        /// </summary>
        private readonly string root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Unmanaged memory for the two tables. It is allocated in Load and freed in Dispose, so it
        /// outlives every compiler call in a test.
        /// </summary>
        private IntPtr inclTable, masterTable;

        [DllImport("ctcmp32")] private static extern void SymAdd(int table, string name, short value);
        [DllImport("ctcmp32")] private static extern int CmpGetMessages(StringBuilder buffer, int size);
        [DllImport("ctcmp32")] private static extern void CmpResetMessages();

        public void Dispose()
        {
            Marshal.FreeHGlobal(inclTable);
            Marshal.FreeHGlobal(masterTable);
            Directory.Delete(root, true);
        }

        /// <summary>
        /// Writes text as ASCII followed by a zero terminator at target. The fixed field that
        /// target points into needs at least text.Length + 1 bytes.
        /// </summary>
        private static void Copy(string text, sbyte* target)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(text);
            Marshal.Copy(bytes, 0, (IntPtr)target, bytes.Length);
            target[bytes.Length] = 0;
        }

        /// <summary>A project folder with its graphics store (name:folderId:symbols) and display files.</summary>
        private string Project(string name, string navigation, params string[] graphics)
        {
            string path = Path.Combine(root, name);
            string display = Path.Combine(path, "GraphicsV2", "Web", "DisplayFiles");
            Directory.CreateDirectory(display);
            // For "Overview:0:Pump,Valve" this writes Overview.aadisp and yields
            // {"Name":"Overview","Id":1,"FolderId":0,"ReferencedSymbols":["Pump","Valve"]}. Id is
            // the 1-based position, and an empty symbol part gives [].
            var objects = graphics.Select((g, i) =>
            {
                string[] f = g.Split(':');
                // The display file's content is the name of the project that owns it, so a test
                // can tell which project a copied file came from.
                File.WriteAllText(Path.Combine(display, f[0] + ".aadisp"), name);
                string refs = string.Join(",", f[2].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(r => "\"" + r + "\""));
                return $"{{\"Name\":\"{f[0]}\",\"Id\":{i + 1},\"FolderId\":{f[1]},\"ReferencedSymbols\":[{refs}]}}";
            });
            File.WriteAllText(Path.Combine(path, "GraphicsV2", "Graphics.json"), "{\"Objects\":[" + string.Join(",", objects) + "]}");
            if (navigation != null)
                File.WriteAllText(Path.Combine(path, "GraphicsV2", "Web", "Navigation.json"), navigation);
            return path;
        }

        /// <summary>Loads the include table (includes first, the compiled project last) into the compiler globals.</summary>
        private AigCompiler Load(params string[] projects)
        {
            // Clears messages from earlier compiles, because Messages reads the whole buffer.
            CmpResetMessages();
            inclTable = Marshal.AllocHGlobal(sizeof(INCLTBL) * projects.Length);
            masterTable = Marshal.AllocHGlobal(sizeof(MASTERTBL) * projects.Length);
            var incl = (INCLTBL*)inclTable;
            var master = (MASTERTBL*)masterTable;
            for (short i = 0; i < projects.Length; i++)
            {
                string name = Path.GetFileName(projects[i]);
                Copy(name, incl[i].name);
                Copy(projects[i], incl[i].path);
                Copy(projects[i], master[i].name);
                // Registers the folder name in the master symbol table under its row index, the
                // same row that is filled in both tables.
                SymAdd(MasterSym, name, i);
            }
            // The row count tells the compiler how many rows to read, so the compiled project,
            // loaded last, sits at row _MaxIncl - 1.
            CompilerGlobals._MaxIncl = (short)projects.Length;
            CompilerGlobals._InclTable = incl;
            CompilerGlobals._MasterTable = master;
            CompilerGlobals.hMasterSym = MasterSym;
            return new AigCompiler();
        }

        private static string Messages()
        {
            var buffer = new StringBuilder(16384);
            CmpGetMessages(buffer, buffer.Capacity);
            return buffer.ToString();
        }

        private static string Web(string project, string file) => Path.Combine(project, "GraphicsV2", "Web", file);

        [Fact]
        public void CompileIsNeededOnlyAfterAChange()
        {
            string main = Project("Main", "{\"Children\":[]}", "Overview:0:");
            // Both inputs are stamped earlier than the reference time, so no compile is due.
            // Restamping Navigation.json to a time after the reference makes a compile due.
            File.SetLastWriteTimeUtc(Path.Combine(main, "GraphicsV2", "Graphics.json"), new DateTime(2024, 1, 1, 0, 0, 0, DateTimeKind.Utc));
            File.SetLastWriteTimeUtc(Web(main, "Navigation.json"), new DateTime(2024, 1, 1, 0, 0, 0, DateTimeKind.Utc));
            using (AigCompiler compiler = Load(main))
            {
                Assert.False(compiler.IsCompileNeeded(new DateTime(2024, 6, 1, 0, 0, 0, DateTimeKind.Utc)));
                File.SetLastWriteTimeUtc(Web(main, "Navigation.json"), new DateTime(2024, 7, 1, 0, 0, 0, DateTimeKind.Utc));
                Assert.True(compiler.IsCompileNeeded(new DateTime(2024, 6, 1, 0, 0, 0, DateTimeKind.Utc)));
            }
        }

        [Fact]
        public void CompileCopiesIncludesRemovesOrphansWritesMetadataAndClearsTheCache()
        {
            string library = Project("Library", null, "Pump:2:");
            string main = Project("Main", "{\"Children\":[{\"Name\":\"Menu\",\"Type\":1,\"Children\":[{\"Name\":\"Overview\",\"Type\":2,\"Id\":3}]}]}",
                "Overview:0:Pump,Valve", "Valve:4:");
            File.WriteAllText(Path.Combine(main, "GraphicsV2", "Web", "DisplayFiles", "Old.aadisp"), "gone");
            Directory.CreateDirectory(Web(main, "HTMLCache"));
            using (AigCompiler compiler = Load(library, main))
                compiler.Compile();

            Assert.Equal(string.Empty, Messages());
            string display = Web(main, "DisplayFiles");
            // Old.aadisp has no entry in Graphics.json and is removed. Pump.aadisp is copied in
            // from Library, as its content shows.
            Assert.Equal(new[] { "Overview.aadisp", "Pump.aadisp", "Valve.aadisp" }, Directory.GetFiles(display).Select(Path.GetFileName).OrderBy(n => n));
            Assert.Equal("Library", File.ReadAllText(Path.Combine(display, "Pump.aadisp")));
            string metadata = File.ReadAllText(Web(main, "Symbols.metadata"));
            Assert.Contains("\"Name\": \"Pump\"", metadata);
            Assert.Contains("\"Name\": \"Valve\"", metadata);
            // Only referenced symbols appear in the metadata, so Overview is absent.
            Assert.DoesNotContain("Overview", metadata);
            Assert.False(Directory.Exists(Web(main, "HTMLCache")));
            Assert.Contains("<ProjectName>Main</ProjectName>", File.ReadAllText(Web(main, "AigAppConfig.xml")));
        }

        [Fact]
        public void NavigationAndEmbeddedSymbolErrorsStopTheCompile()
        {
            // The navigation has an item with an empty name, one of type 4 and one named Valve,
            // and Overview references a missing symbol and itself. These give the five codes
            // below, in that order.
            string main = Project("Main", "{\"Children\":[{\"Name\":\"\",\"Type\":2,\"Id\":1},{\"Name\":\"Nope\",\"Type\":4,\"Id\":2},{\"Name\":\"Valve\",\"Type\":2,\"Id\":3}]}",
                "Overview:0:Missing,Overview", "Valve:4:");
            File.WriteAllText(Path.Combine(main, "GraphicsV2", "Web", "DisplayFiles", "Old.aadisp"), "kept");
            using (AigCompiler compiler = Load(main))
                compiler.Compile();

            // Keeps the code before the first '|' of each nonempty message line.
            string[] codes = Messages().Split('\n').Where(l => l.Length > 0).Select(l => l.Split('|')[0]).ToArray();
            Assert.Equal(new[] { "E 1044", "E 1043", "W 2180", "E 1045", "W 2178" }, codes);
            // Old.aadisp is still there because the errors stop the compile before orphaned files
            // are removed.
            Assert.True(File.Exists(Path.Combine(main, "GraphicsV2", "Web", "DisplayFiles", "Old.aadisp")));
        }

        [Fact]
        public void UnreadableNavigationFileIsReported()
        {
            string main = Project("Main", "{not json", "Overview:0:");
            using (AigCompiler compiler = Load(main))
                compiler.Compile();
            // A malformed Navigation.json is reported as the first message, with code E 4003.
            Assert.StartsWith("E 4003|", Messages());
        }
    }
}
