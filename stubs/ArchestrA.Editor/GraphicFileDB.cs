// Stand-in for the ArchestrA graphic file database provider (the galaxy repository of one project): graphics are
// files "<name>.aig" under <project>\GraphicsV2\Graphics, sub-folders are graphic folders, and a line
// "embed:<name>" in a graphic embeds that symbol. The index GraphicsV2\Graphics.json keeps each graphic's id,
// folder, embedded symbols and warnings (read by the compiler). Serves the galaxy services the graphics editor (017) asks for.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using ArchestrA.Configuration;
using ArchestrA.Configuration.GalaxyGraphics;
using ArchestrA.Core;
using ArchestrA.Visualization.GraphicFileDBProvider.Interfaces;
using ArchestrA.Visualization.GraphicLibrary;

namespace ArchestrA.Visualization.GraphicFileDBProvider
{
    public sealed class GraphicFileEntry
    {
        internal GraphicFileEntry(int id, string name, int folderId, string path)
        {
            this.Id = id;
            this.Name = name;
            this.FolderId = folderId;
            this.Path = path;
        }

        public int Id { get; }

        public string Name { get; }

        public int FolderId { get; }

        internal string Path { get; }
    }

    public sealed class GraphicFolderEntry
    {
        internal GraphicFolderEntry(int id, string fullName, int parentId)
        {
            this.Id = id;
            this.FullName = fullName;
            this.ParentId = parentId;
        }

        public int Id { get; }

        /// <summary>The folder path below the root, parts joined with a backslash.</summary>
        public string FullName { get; }

        public int ParentId { get; }
    }

    public sealed class GraphicFileDB : IGalaxyGraphics, IGalaxyConfiguration, ISymbolValidator, IGalaxyLocaleConfiguration
    {
        public const string Extension = ".aig";
        private const string EmbedPrefix = "embed:";
        private readonly Dictionary<string, int> folderIds = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, Record> records = new Dictionary<string, Record>(StringComparer.OrdinalIgnoreCase);

        public GraphicFileDB(string projectPath)
        {
            this.IndexPath = System.IO.Path.Combine(projectPath, "GraphicsV2", "Graphics.json");
            this.Folder = System.IO.Path.Combine(projectPath, "GraphicsV2", "Graphics");
            this.folderIds[string.Empty] = 0;
            if (File.Exists(this.IndexPath))
            {
                foreach (var record in JsonConvert.DeserializeObject<Index>(File.ReadAllText(this.IndexPath))?.Objects ?? new List<Record>())
                {
                    this.records[record.Name] = record;
                }
            }
        }

        /// <summary>Decides whether an embedded symbol exists (the galaxy's registered validator); this database by default.</summary>
        public ISymbolValidator SymbolValidator { get; set; }

        /// <summary>The index of the graphics (GraphicsV2\Graphics.json).</summary>
        public string IndexPath { get; }

        /// <summary>The embedded symbols of the graphic as last saved.</summary>
        public IReadOnlyCollection<string> GetReferencedSymbols(int id) => this.FindRecord(id).ReferencedSymbols;

        /// <summary>The warnings of the graphic's last save or validation.</summary>
        public IReadOnlyCollection<string> GetWarnings(int id) => this.FindRecord(id).Warnings;

        private Record FindRecord(int id)
        {
            this.GetGraphics();
            return this.records.Values.FirstOrDefault(r => r.Id == id) ?? throw new ArgumentException("Unknown graphic " + id, nameof(id));
        }

        /// <summary>Raised after a graphic was committed, with its name.</summary>
        public event EventHandler<string> GraphicCommitted;

        public string Folder { get; }

        public int LocaleId => CultureInfo.CurrentCulture.LCID;

        public IReadOnlyList<GraphicFolderEntry> GetFolders()
        {
            var result = new List<GraphicFolderEntry>();
            if (Directory.Exists(this.Folder))
            {
                foreach (var dir in Directory.GetDirectories(this.Folder, "*", SearchOption.AllDirectories).OrderBy(d => d, StringComparer.OrdinalIgnoreCase))
                {
                    var fullName = Relative(dir);
                    var parent = Path.GetDirectoryName(fullName) ?? string.Empty;
                    result.Add(new GraphicFolderEntry(this.FolderId(fullName), fullName, this.FolderId(parent)));
                }
            }

            return result;
        }

        /// <summary>Every graphic, with ids that stay the same for this instance.</summary>
        public IReadOnlyList<GraphicFileEntry> GetGraphics()
        {
            if (!Directory.Exists(this.Folder))
            {
                // Without graphic files, the index alone lists the graphics (as the compiler reads it).
                return this.records.Values.OrderBy(r => r.Id).Select(r => new GraphicFileEntry(r.Id, r.Name, r.FolderId, null)).ToList();
            }

            this.GetFolders();
            var changed = false;
            var result = Directory.GetFiles(this.Folder, "*" + Extension, SearchOption.AllDirectories)
                .OrderBy(f => f, StringComparer.OrdinalIgnoreCase)
                .Select(f =>
                {
                    var name = Path.GetFileNameWithoutExtension(f);
                    var folderId = this.FolderId(Path.GetDirectoryName(Relative(f)) ?? string.Empty);
                    if (!this.records.TryGetValue(name, out var record) || record.FolderId != folderId)
                    {
                        var id = record?.Id ?? (this.records.Count == 0 ? 1 : this.records.Values.Max(r => r.Id) + 1);
                        this.records[name] = record = new Record { Name = name, Id = id, FolderId = folderId };
                        this.Update(record, File.ReadAllText(f, Encoding.UTF8));
                        changed = true;
                    }

                    return new GraphicFileEntry(record.Id, name, folderId, f);
                })
                .ToList();
            if (changed)
            {
                this.SaveIndex();
            }

            return result;
        }

        public GraphicFileEntry Find(string name) => this.GetGraphics().FirstOrDefault(g => string.Equals(g.Name, name, StringComparison.OrdinalIgnoreCase));

        public GraphicFileEntry Find(int id) => this.GetGraphics().FirstOrDefault(g => g.Id == id);

        /// <summary>Checks a graphic out; null when it does not exist.</summary>
        public IConfigurationEditorSite3 OpenPackage(int id, bool readOnly)
        {
            var entry = this.Find(id);
            return entry?.Path == null ? null : new Package(this, entry, readOnly);
        }

        /// <summary>Checks the graphic's embedded symbols again and records its warnings (those not in this database).</summary>
        public string[] Validate(GraphicFileEntry entry)
        {
            if (entry.Path == null)
            {
                return this.records[entry.Name].Warnings.ToArray();
            }

            var record = this.records[entry.Name];
            this.Update(record, File.ReadAllText(entry.Path, Encoding.UTF8));
            this.SaveIndex();
            return record.Warnings.ToArray();
        }

        public bool IsValidSymbol(string name) => this.Find(name) != null;

        public byte[] GetGalaxyData(string dataType)
        {
            var path = Path.Combine(this.Folder, dataType);
            return File.Exists(path) ? File.ReadAllBytes(path) : null;
        }

        public IVisualElementReference CreateVisualElementReference() => new Reference();

        public IVisualElementData[] GetVisualElementData(IVisualElementReference[] visualElementReferences, bool includeDependencies,
            bool includeOnlyEmbeddableDependencies, bool preferCheckedOutVersion, out ERRORCODE status, out string statusMessage)
        {
            status = ERRORCODE.NoError;
            statusMessage = string.Empty;
            var result = new List<IVisualElementData>();
            foreach (var reference in visualElementReferences)
            {
                var entry = this.Find(reference.Name);
                if (entry?.Path == null)
                {
                    status = ERRORCODE.NotFound;
                    continue;
                }

                result.Add(new Data(entry, File.ReadAllBytes(entry.Path)));
            }

            return result.ToArray();
        }

        public IVisualElementDescription GetVisualElementDescription(IVisualElementReference visualElementReference, bool preferCheckedOutVersion,
            out ERRORCODE status, out string statusMessage)
        {
            var entry = this.Find(visualElementReference.Name);
            status = entry == null ? ERRORCODE.NotFound : ERRORCODE.NoError;
            statusMessage = string.Empty;
            return entry == null ? null : new Description(entry);
        }

        private static IEnumerable<string> EmbeddedNames(string content) =>
            content.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .Where(l => l.StartsWith(EmbedPrefix, StringComparison.OrdinalIgnoreCase))
                .Select(l => l.Substring(EmbedPrefix.Length).Trim());

        private string[] Validate(string content) =>
            EmbeddedNames(content).Where(n => !(this.SymbolValidator ?? this).IsValidSymbol(n)).Select(n => "Embedded symbol '" + n + "' not found.").ToArray();

        private void Update(Record record, string content)
        {
            record.ReferencedSymbols = EmbeddedNames(content).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            record.Warnings = this.Validate(content).ToList();
        }

        private void SaveIndex()
        {
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(this.IndexPath));
            File.WriteAllText(this.IndexPath, JsonConvert.SerializeObject(new Index { Objects = this.records.Values.OrderBy(r => r.Id).ToList() }, Formatting.Indented));
        }

        private string Relative(string path) => path.Substring(this.Folder.Length).TrimStart(Path.DirectorySeparatorChar, '\\', '/').Replace('/', '\\');

        private int FolderId(string fullName)
        {
            fullName = fullName.Replace('/', '\\');
            if (!this.folderIds.TryGetValue(fullName, out var id))
            {
                this.folderIds[fullName] = id = this.folderIds.Count;
            }

            return id;
        }

        private sealed class Package : IConfigurationEditorSite3
        {
            private readonly GraphicFileDB db;
            private readonly GraphicFileEntry entry;
            private readonly bool readOnly;
            private readonly Dictionary<string, object> attributes = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

            public Package(GraphicFileDB db, GraphicFileEntry entry, bool readOnly)
            {
                this.db = db;
                this.entry = entry;
                this.readOnly = readOnly;
                this.attributes["Content"] = File.ReadAllText(entry.Path, Encoding.UTF8);
            }

            public object GetAttribute(string attribute)
            {
                if (string.Equals(attribute, "_Warnings", StringComparison.OrdinalIgnoreCase))
                {
                    var warnings = this.db.Validate((string)this.attributes["Content"]);
                    return warnings.Length == 0 ? null : warnings;
                }

                return this.attributes.TryGetValue(attribute, out var value) ? value : null;
            }

            public void SetAttribute(string attribute, object value)
            {
                this.attributes[attribute] = value;
            }

            public EPACKAGEOPERATIONSTATUS Commit(out string statusMessage)
            {
                if (this.readOnly)
                {
                    statusMessage = "The graphic is open read-only.";
                    return EPACKAGEOPERATIONSTATUS.PACKAGEOPSTATUS_Failed;
                }

                File.WriteAllText(this.entry.Path, (string)this.attributes["Content"], Encoding.UTF8);
                this.db.Validate(this.entry);
                statusMessage = string.Empty;
                this.db.GraphicCommitted?.Invoke(this.db, this.entry.Name);
                return EPACKAGEOPERATIONSTATUS.PACKAGEOPSTATUS_Success;
            }
        }

        private sealed class Index
        {
            public List<Record> Objects { get; set; } = new List<Record>();
        }

        private sealed class Record
        {
            public string Name { get; set; }

            public int Id { get; set; }

            public int FolderId { get; set; }

            public List<string> ReferencedSymbols { get; set; } = new List<string>();

            public List<string> Warnings { get; set; } = new List<string>();
        }

        private sealed class Reference : IVisualElementReference
        {
            public string ContextObject { get; set; }

            public string Name { get; set; }

            public string Type { get; set; } = "Symbol";

            public string GetVisualElementReferenceString() => this.Name;
        }

        private sealed class Description : IVisualElementDescription
        {
            private readonly GraphicFileEntry entry;

            public Description(GraphicFileEntry entry)
            {
                this.entry = entry;
            }

            public string GetDescription() => string.Empty;

            public int GetGObjectId() => this.entry.Id;

            public string GetGObjectTagname() => this.entry.Name;

            public string GetName() => this.entry.Name;

            public string GetPrimitiveName() => string.Empty;

            public long GetTimestamp() => this.entry.Path == null ? -1L : File.GetLastWriteTimeUtc(this.entry.Path).ToFileTimeUtc();

            public string GetVisualElementType() => "Symbol";

            public bool IsDefiningVisualElement() => true;

            public bool IsHidden() => false;

            public bool IsLibraryVisualElement() => true;
        }

        private sealed class Data : IVisualElementData
        {
            private readonly GraphicFileEntry entry;
            private readonly byte[] definition;

            public Data(GraphicFileEntry entry, byte[] definition)
            {
                this.entry = entry;
                this.definition = definition;
            }

            public void GetAttributeReferences(IMxValue value)
            {
            }

            public byte[] GetThumbnail() => Array.Empty<byte>();

            public byte[] GetVisualElementDefinition() => this.definition;

            public IVisualElementDescription GetVisualElementDescription() => new Description(this.entry);

            public IVisualElementReference[] GetVisualElementReferences() =>
                EmbeddedNames(Encoding.UTF8.GetString(this.definition)).Select(n => (IVisualElementReference)new Reference { Name = n }).ToArray();

            public int GetLinkedVisualElementId() => -1;
        }
    }
}
