using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading;
using NLog;
using JaldeMex.Scada.EquipmentEditor.Model.Dbf;

namespace JaldeMex.Scada.EquipmentEditor.Model
{
    /// <summary>
    /// One project folder as the equipment editor sees it: its equipment types (eqtype.dbf and
    /// their templates), its equipment tree (equip.dbf), a cache of each equipment's rows in the
    /// parameter table (eqconfig.dbf), its genies and the projects it includes (include.dbf, found
    /// as sibling folders of the same name).
    /// </summary>
    public class TorlerenProject
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Saves closer together than this mark the project dirty once.
        /// </summary>
        private const int DirtyDelayMilliseconds = 500;

        private readonly TorlerenIni _ini;
        private readonly IGenieBrowser _genieBrowser;
        private readonly Dictionary<string, List<DataRow>> _parameterRows = new Dictionary<string, List<DataRow>>(StringComparer.InvariantCultureIgnoreCase);
        private readonly Timer _dirtyTimer;
        private bool _loaded;

        private TorlerenProject(string projectPath, TorlerenIni ini, IDbfOperations dbfOperations, IGenieBrowser genieBrowser)
        {
            ProjectPath = projectPath;
            Name = Path.GetFileName(projectPath);
            DbfOperations = dbfOperations;
            _ini = ini;
            _genieBrowser = genieBrowser;
            ContainerEquipmentType = new EquipmentType(TypeVariant.Container) { Name = "Container", Project = this };
            NoTypeEquipmentType = new EquipmentType(TypeVariant.NoType) { Name = string.Empty, Project = this };
            _dirtyTimer = new Timer(_ => IsDirty = true);
        }

        public string Name { get; set; }

        public string ProjectPath { get; private set; }

        public IDbfOperations DbfOperations { get; private set; }

        public List<EquipmentType> EquipmentTypes { get; } = new List<EquipmentType>();

        /// <summary>
        /// The top-level equipment; deeper levels hang off their parents' Children.
        /// </summary>
        public List<Equipment> Equipment { get; } = new List<Equipment>();

        public EquipmentType ContainerEquipmentType { get; private set; }

        public EquipmentType NoTypeEquipmentType { get; private set; }

        /// <summary>
        /// The columns of this project's equip.dbf.
        /// </summary>
        public List<string> DefaultEquipmentFields { get; private set; } = new List<string>();

        /// <summary>
        /// "project.library.genie" for the genies of this project and of the projects it includes.
        /// </summary>
        public IList<string> GenieNames { get; private set; } = new List<string>();

        public List<TorlerenProject> IncludedProjects { get; } = new List<TorlerenProject>();

        /// <summary>
        /// System (OEM) projects are shown but not edited.
        /// </summary>
        public bool IsReadOnly { get; private set; }

        public bool IsUpgrading { get; private set; }

        public bool IsUpgradeRequired => EquipmentTypes.Any(t => t.IsUpgradable);

        public bool IsDirty { get; private set; }

        /// <summary>
        /// Opens the project at path and, before it, every project it includes. A project reached
        /// twice is opened once, so the same instance stands wherever it is included; a project that
        /// includes itself through others is not included again (null), so there is no cycle.
        /// </summary>
        public static TorlerenProject Open(string path, TorlerenIni ini, IDbfOperations dbfOperations, IGenieBrowser genieBrowser)
        {
            return Open(path, ini, dbfOperations, genieBrowser, new Dictionary<string, TorlerenProject>(StringComparer.InvariantCultureIgnoreCase));
        }

        private static TorlerenProject Open(string path, TorlerenIni ini, IDbfOperations dbfOperations, IGenieBrowser genieBrowser, Dictionary<string, TorlerenProject> opened)
        {
            var fullPath = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            if (opened.TryGetValue(fullPath, out var project))
            {
                return project._loaded ? project : null;
            }

            project = new TorlerenProject(fullPath, ini, dbfOperations, genieBrowser);
            opened[fullPath] = project;

            // Included projects are loaded first, so types they hold are found for this
            // project's equipment.
            foreach (var includeName in project.ReadIncludeNames())
            {
                var includePath = Path.Combine(Path.GetDirectoryName(fullPath), includeName);
                var included = Directory.Exists(includePath) ? Open(includePath, ini, dbfOperations, genieBrowser, opened) : null;
                if (included != null)
                {
                    project.IncludedProjects.Add(included);
                }
                else
                {
                    Log.Warn("Project {0} includes {1} ({2}), which is missing or includes it in turn", project.Name, includeName, includePath);
                }
            }

            project.Load();
            project._loaded = true;
            return project;
        }

        /// <summary>
        /// Moves every version 1 type to version 2 and the packed param field of its equipment to
        /// eqconfig.dbf. Returns the number of types and equipment written.
        /// </summary>
        public int Upgrade()
        {
            IsUpgrading = true;
            try
            {
                // The equipment is read while its types are still version 1, so the values come
                // from the param field.
                LoadParameterRows();
                LoadEquipment();
                var count = EquipmentTypes.Sum(t => t.Upgrade());
                using (var equipAccess = DbfOperations.GetTableAccess(ProjectPath, "equip.dbf"))
                using (var eqconfigAccess = DbfOperations.GetTableAccess(ProjectPath, "eqconfig.dbf"))
                {
                    count += Equipment.Sum(e => e.Upgrade(equipAccess, eqconfigAccess));
                }

                return count;
            }
            finally
            {
                IsUpgrading = false;
                LoadParameterRows();
                LoadEquipment();
            }
        }

        /// <summary>
        /// Walks the tree by name, one element per level; null when a level is missing. While
        /// upgrading, names are whole dotted names in a flat list, so there is no parent to find.
        /// </summary>
        public Equipment FindEquipment(string[] path)
        {
            if (IsUpgrading || path.Length == 0)
            {
                return null;
            }

            var current = Equipment.FirstOrDefault(e => e.Name == path[0]);
            foreach (var name in path.Skip(1))
            {
                current = current?.Children.FirstOrDefault(e => e.Name == name);
            }

            return current;
        }

        /// <summary>
        /// A blank name is the no-type type. Otherwise the type of that name (ignoring case) in this
        /// project or, failing that, in an included project; an unknown name also gives no type.
        /// </summary>
        public EquipmentType FindType(string typeName)
        {
            if (string.IsNullOrWhiteSpace(typeName))
            {
                return NoTypeEquipmentType;
            }

            var type = AllProjects().SelectMany(p => p.EquipmentTypes)
                .FirstOrDefault(t => t.Variant == TypeVariant.DbfType && string.Equals(t.Name, typeName, StringComparison.InvariantCultureIgnoreCase));
            if (type == null)
            {
                Log.Warn("Project {0}: equipment type {1} not found", Name, typeName);
            }

            return type ?? NoTypeEquipmentType;
        }

        /// <summary>
        /// The stored equip.dbf row of the equipment (by the name it was saved under), or null.
        /// </summary>
        public Dictionary<string, string> GetFieldsForEquipment(Equipment equipment)
        {
            var table = DbfOperations.GetTableSubset(ProjectPath, "equip.dbf",
                new[] { new CommandParameter("name", equipment.SavedName ?? equipment.FullName, DbfDefinitions.EquipNameSize) });
            return table.Rows.Count == 0 ? null : ToFields(table.Rows[0]);
        }

        public List<DataRow> GetParameterRowsForEquipment(Equipment equipment)
        {
            return _parameterRows.TryGetValue(equipment.SavedName ?? equipment.FullName, out var rows) ? rows.ToList() : new List<DataRow>();
        }

        /// <summary>
        /// Called after a save, before SavedName takes the new name, so a rename moves the rows.
        /// </summary>
        public void SetParameterRowsForEquipment(Equipment equipment, List<DataRow> rows)
        {
            if (equipment.SavedName != null)
            {
                _parameterRows.Remove(equipment.SavedName);
            }

            _parameterRows[equipment.FullName] = rows;
        }

        public void RemoveParameterRowsForEquipment(Equipment equipment)
        {
            _parameterRows.Remove(equipment.SavedName ?? equipment.FullName);
        }

        /// <summary>
        /// Marks the project dirty once the saves have paused for a moment.
        /// </summary>
        public void DebouncedSetDirty()
        {
            _dirtyTimer.Change(DirtyDelayMilliseconds, Timeout.Infinite);
        }

        private void Load()
        {
            IsReadOnly = RegistrySettings.GetSystemProjectsArray().Contains(Name);
            DefaultEquipmentFields = DbfOperations.GetTableColumnNamesAsList(ProjectPath, "equip.dbf");

            // Untyped and container equipment may carry every referenceable field.
            ContainerEquipmentType.ReferencedFields.AddRange(DbfDefinitions.ReferenceableEquipmentFields);
            NoTypeEquipmentType.ReferencedFields.AddRange(DbfDefinitions.ReferenceableEquipmentFields);
            LoadTypes();
            LoadParameterRows();
            LoadEquipment();

            var genieNames = new List<string>();
            try
            {
                if (_genieBrowser != null)
                {
                    genieNames.AddRange(_genieBrowser.GetProjectGenies(Name, ProjectPath).Select(g => $"{Name}.{g.Item1}.{g.Item2}"));
                }
            }
            catch (Exception ex)
            {
                Log.Warn(ex, "Project {0}: genies could not be listed", Name);
            }

            genieNames.AddRange(IncludedProjects.SelectMany(p => p.GenieNames));
            GenieNames = genieNames.Distinct(StringComparer.InvariantCultureIgnoreCase).ToList();
        }

        private void LoadTypes()
        {
            // "[USER]:" templates are found in the ini's user folder.
            var userPath = _ini?.ReadParameter("CTEDIT", "USER");
            if (string.IsNullOrEmpty(userPath))
            {
                userPath = ProjectPath;
            }

            foreach (DataRow row in DbfOperations.GetTable(ProjectPath, "eqtype.dbf").Rows)
            {
                var name = row.Field<string>(DbfDefinitions.NameFieldName);
                if (string.IsNullOrWhiteSpace(name))
                {
                    continue;
                }

                try
                {
                    EquipmentTypes.Add(EquipmentType.LoadFromTemplate(name, row.Field<string>(DbfDefinitions.TemplateFieldName), this, userPath));
                }
                catch (Exception ex)
                {
                    // One bad template leaves the other types usable.
                    Log.Error(ex, "Project {0}: equipment type {1} could not be loaded", Name, name);
                }
            }

            EquipmentTypes.Add(ContainerEquipmentType);
            EquipmentTypes.Add(NoTypeEquipmentType);
        }

        private void LoadParameterRows()
        {
            _parameterRows.Clear();
            if (!File.Exists(Path.Combine(ProjectPath, "eqconfig.dbf")))
            {
                return;
            }

            // Record ids are kept, as the upgrade addresses rows by them.
            foreach (DataRow row in DbfOperations.GetTable(ProjectPath, "eqconfig.dbf", true).Rows)
            {
                var equip = row.Field<string>(DbfDefinitions.EquipFieldName) ?? string.Empty;
                if (!_parameterRows.TryGetValue(equip, out var rows))
                {
                    _parameterRows[equip] = rows = new List<DataRow>();
                }

                rows.Add(row);
            }
        }

        /// <summary>
        /// Records may come in any order: missing parents are made as containers first, and the
        /// record of such a parent replaces its placeholder when it comes.
        /// </summary>
        private void LoadEquipment()
        {
            Equipment.Clear();
            foreach (DataRow row in DbfOperations.GetTable(ProjectPath, "equip.dbf", true).Rows)
            {
                var fields = ToFields(row);
                var path = fields[DbfDefinitions.NameFieldName].Trim().Split(new[] { '.' }, StringSplitOptions.RemoveEmptyEntries);
                if (!IsUpgrading && path.Length > 1 && FindEquipment(path.Take(path.Length - 1).ToArray()) == null)
                {
                    var top = FindEquipment(new[] { path[0] });
                    if (top == null)
                    {
                        top = new Equipment(ContainerEquipmentType, this) { Name = path[0] };
                        Equipment.Add(top);
                    }

                    if (path.Length > 2)
                    {
                        top.FindChild(path.Skip(1).Take(path.Length - 2).ToArray());
                    }
                }

                var equipment = Model.Equipment.GetEquipment(this, fields);
                if (equipment != null && equipment.Parent == null)
                {
                    Equipment.Add(equipment);
                }
            }
        }

        private IEnumerable<string> ReadIncludeNames()
        {
            if (!File.Exists(Path.Combine(ProjectPath, "include.dbf")))
            {
                return Enumerable.Empty<string>();
            }

            return DbfOperations.GetTable(ProjectPath, "include.dbf").AsEnumerable()
                .Select(row => row.Field<string>(DbfDefinitions.NameFieldName))
                .Where(name => !string.IsNullOrWhiteSpace(name))
                .ToList();
        }

        /// <summary>
        /// This project, then the projects it includes, each once.
        /// </summary>
        private IEnumerable<TorlerenProject> AllProjects()
        {
            var seen = new List<TorlerenProject>();
            var queue = new Queue<TorlerenProject>(new[] { this });
            while (queue.Count > 0)
            {
                var project = queue.Dequeue();
                if (!seen.Contains(project))
                {
                    seen.Add(project);
                    project.IncludedProjects.ForEach(queue.Enqueue);
                }
            }

            return seen;
        }

        private static Dictionary<string, string> ToFields(DataRow row)
        {
            return row.Table.Columns.Cast<DataColumn>()
                .ToDictionary(c => c.ColumnName, c => row.Field<string>(c) ?? string.Empty, StringComparer.InvariantCultureIgnoreCase);
        }
    }
}
