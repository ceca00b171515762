/*
 * Models one equipment type: its parameter groups, output items, states, genies and input-section
 * arrays, strings and calculators as an XML template describes them, plus its row in the
 * eqtype.dbf table. LoadFromTemplate resolves the template path and creates a minimal template
 * when the file is absent. It then validates the document against an embedded schema and reads the
 * sections in a fixed order: name, inputs, parameter definitions, outputs, genies. Save rebuilds
 * the whole template from the in-memory model and then inserts or updates the table row; SavedName
 * and SavedTemplatePath track what is on disk so a rename replaces the old file and row. Upgrade
 * moves a pre-2.0 type to the layout where parameter groups sit under a parameter table, and then
 * saves.
 */
using NLog;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Schema;
using JaldeMex.Scada.EquipmentEditor.Model.Dbf;
using JaldeMex.Scada.EquipmentEditor.Model.Expressions;
using JaldeMex.Scada.EquipmentEditor.Model.Xml;

namespace JaldeMex.Scada.EquipmentEditor.Model
{
    public class EquipmentType
    {
        #region Fields
        static readonly Logger _logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Matches the "[USER]" placeholder in any letter case, with or without a trailing colon;
        /// GetTemplatePath swaps it for the user path.
        /// </summary>
        static readonly Regex _userPathRegex = new Regex(@"\[USER\]:?", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// Name of the input section and the default Path of parameter groups while the parameter
        /// table is disabled.
        /// </summary>
        const string InputNodeName = "equipment";
        /// <summary>
        /// An input-section "table" element with this name, compared case-insensitively, is read as
        /// the parameter table rather than as an ordinary input field.
        /// </summary>
        const string ParameterTableNodeName = "parameter";
        /// <summary>
        /// String element inside the "type" param that holds the serialized "group.param=value"
        /// list separated by ";", read by FindParameters and written by GetParameterDefs.
        /// </summary>
        const string ParameterDefinitionsSectionName = "parameter-definitions";

        /// <summary>
        /// Index 0 is the "param_list" group added by the constructor; Upgrade skips it, and
        /// Duplicate and WriteArrayXml address it by index.
        /// </summary>
        readonly List<ParameterGroup> _parameterGroups = new List<ParameterGroup>();
        /// <summary>
        /// Pseudo item named "[States]" that collects output elements whose dbf name is the states
        /// table, kept apart from Items.
        /// </summary>
        readonly Item _states;
        readonly List<Dbf.TorlerenForm.Field> _referencedFields = new List<Dbf.TorlerenForm.Field>();
        readonly List<Item> _items = new List<Item>();
        readonly List<Genie> _genies = new List<Genie>();
        /// <summary>
        /// Dotted input paths such as "equipment.tag", gathered by ReadInputs; a field name that
        /// already starts with the input name plus a dot is kept as it is.
        /// </summary>
        readonly List<string> _referenceableItems = new List<string>();
        /// <summary>
        /// Arrays parsed from a pre-2.0 input section, keyed by array name; Upgrade converts them
        /// to raw text in _inputSectionArrays and empties this map.
        /// </summary>
        readonly Dictionary<string, FunctionExpression> _arrays = new Dictionary<string, FunctionExpression>();

        /// <summary>
        /// Shared by all instances once loaded; if loading fails it stays null and the next call
        /// tries again.
        /// </summary>
        static XmlSchemaSet _templateSchema;

        /// <summary>
        /// Raw array text from a 2.0 input section, or the output of Upgrade, keyed
        /// case-insensitively; the "param_list" array is never stored because it is regenerated on
        /// save.
        /// </summary>
        Dictionary<string, string> _inputSectionArrays = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);
        /// <summary>
        /// Input-section string and calculator texts below are keyed case-insensitively by element
        /// name; a later duplicate name overwrites the earlier text.
        /// </summary>
        Dictionary<string, string> _inputSectionStrings = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);
        Dictionary<string, string> _inputSectionCalculators = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);
        /// <summary>
        /// Element read from the "parameter" table of the input section; when it is null at save
        /// time, GetParameterTableSection builds a default one.
        /// </summary>
        Element parameterTable;
        string _name;
        /// <summary>
        /// Full path of the template file last loaded or written; SaveTemplate uses it to decide
        /// whether an old file must be deleted.
        /// </summary>
        string _savedTemplatePath;

        /// <summary>
        /// Only changed through IncrementInstanceCount and DecrementInstanceCount; starts at zero.
        /// </summary>
        int _instanceCount;

        #endregion Fields

        #region Constructors

        public EquipmentType(TypeVariant variant = TypeVariant.DbfType, string version = "1.0")
        {
            // Version is assigned before AddParameterGroup runs, because that method reads
            // ParameterTableEnabled when a group has no path.
            Version = version;
            Variant = variant;
            // Every type starts with this "param_list" group, so ParameterGroups is never empty
            // and its first entry is always this group.
            var group = new ParameterGroup
            {
                Name = "param_list",
                Path = InputNodeName,
                SourceExpression = new ToPropertyExpression("param_list", new[] { "{param}", "=", ";" })
            };
            AddParameterGroup(group);
            _states = new Item { Name = "[States]", Type = this };
            _instanceCount = 0;
        }

        #endregion Constructors

        #region Public Properties

        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        public string Version { get; set; }

        public bool ParameterTableEnabled
        {
            // Parsed with the invariant culture, so "1.0" gives false and "2.0" gives true on any
            // locale; a null Version converts to 0 and gives false, while non-numeric text throws
            // FormatException.
            get { return Convert.ToDouble(Version, CultureInfo.InvariantCulture) >= 2.0; }
        }

        /// <summary>
        /// Name saved in eqtype.dbf file
        /// </summary>
        public string SavedName { get; set; }

        public string SavedTemplatePath
        {
            get
            {
                return _savedTemplatePath;
            }
            set
            {
                _savedTemplatePath = value;
            }
        }

        string _description = string.Empty;
        public string Description
        {
            get { return _description; }
            set { _description = value; }
        }

        public List<Item> Items
        {
            get { return _items; }
        }

        public Item States
        {
            get { return _states; }
        }

        public List<Genie> Genies
        {
            get { return _genies; }
        }

        public List<ParameterGroup> ParameterGroups
        {
            get { return _parameterGroups; }
        }

        public TorlerenProject Project { get; set; }

        public string TemplateFile { get; set; }

        public List<Dbf.TorlerenForm.Field> ReferencedFields
        {
            get { return _referencedFields; }
        }

        public TypeVariant Variant { get; private set; }

        public int InstanceCount
        {
            get { return _instanceCount; }
        }

        #endregion Public Properties

        #region Readonly Properties

        public List<Element> AllElementsAndStates
        {
            // Builds a new list on each call: every item's elements come first, then the state
            // elements.
            get { return Items.SelectMany(i => i.Elements).Concat(States.Elements).ToList(); }
        }

        public List<GenieProperty> AllGenieProperties
        {
            get { return Genies.SelectMany(g => g.GenieProperties).ToList(); }
        }

        public bool IsReadOnly { get; set; }

        public bool IsReadOnlyfile
        {
            get;
            private set;
        }

        public bool HasItemsGeneratedByEquipmentEditor
        {
            get { return Items.Any(i => i.GeneratedByEquipmentEditor); }
        }

        public bool IsUpgradable
        {
            // Only DBF-variant types below version 2.0 that are not read-only qualify for Upgrade.
            get { return Variant == TypeVariant.DbfType && !ParameterTableEnabled && !IsReadOnly && !Name.StartsWith("Bacnet", StringComparison.InvariantCultureIgnoreCase); } // The last condition is to avoid crash with existing Bacnet types due to parsing exceptions. This can be removed once DBF is no longer used.
        }

        public bool IsUpgrading
        {
            get;
            private set;
        }
        #endregion Readonly Properties

        #region Public Methods

        public void UpdateFileName()
        {
            // Runs only after a rename since the last table save; SavedName is left unchanged here
            // and is updated by SaveDbf.
            if (SavedName != null && SavedName != Name)
            {
                var extension = ".xml";
                // Swaps the trailing "SavedName.xml" for "Name.xml", for example "[USER]:Pump.xml"
                // with SavedName "Pump" and Name "Fan": 15 - 4 - 4 = 7 keeps "[USER]:" and gives
                // "[USER]:Fan.xml". TemplateFile must end with SavedName plus ".xml".
                TemplateFile = TemplateFile.Substring(0, TemplateFile.Length - SavedName.Length - extension.Length) + Name + ".xml";
                var savedTemplateFile = Path.Combine(Path.GetDirectoryName(SavedTemplatePath), Name + ".xml");
                // The template file is moved within its current folder, and SavedTemplatePath then
                // follows the moved file.
                File.Move(SavedTemplatePath, savedTemplateFile);
                SavedTemplatePath = savedTemplateFile;
            }
        }

        /// <summary>
        /// Loads an equipment type from a template file
        /// </summary>
        /// <param name="typeName">The name of the equipment type. Eg. EquipmentType</param>
        /// <param name="templateFile">Path to the template file based on torleren config [USER] directive</param>
        /// <param name="project">Torleren project being used.</param>
        /// <param name="userPath">User path referred by the template file. Typically this is a folder
        /// in the Torleren project folder</param>
        /// <returns>A new instance of EquipmentType</returns>
        public static EquipmentType LoadFromTemplate(string typeName, string templateFile, TorlerenProject project, string userPath)
        {
            if (string.IsNullOrWhiteSpace(templateFile))
            {
                throw new ArgumentException("No template specified", nameof(templateFile));
            }

            // Resolves "[USER]" references against userPath and other names against the project
            // folder.
            string templateFilePath = GetTemplatePath(templateFile, project.ProjectPath, userPath);
            if (!File.Exists(templateFilePath))
            {
                // A missing template is written as a minimal document first, so loading a type
                // that has no file still succeeds and leaves a file on disk.
                var templateDocument = CreateEmptyTemplateDoc(typeName);
                templateDocument.Save(templateFilePath);
            }

            var fileInfo = new FileInfo(templateFilePath);
            var doc = XDocument.Load(templateFilePath);
            var template = ValidateTemplateDoc(doc);

            // A template without a version attribute loads as "1.0", which keeps the parameter
            // table disabled.
            var type = new EquipmentType(TypeVariant.DbfType, (template.Attribute("version")?.Value ?? "1.0"))
            {
                Name = typeName,
                SavedName = typeName,
                SavedTemplatePath = templateFilePath,
                Description = template.Attribute("desc").Value,
                Project = project,
                TemplateFile = templateFile,
                IsReadOnlyfile = fileInfo.IsReadOnly,
                IsReadOnly = fileInfo.IsReadOnly || RegistrySettings.GetSystemProjectsArray().Contains(project.Name)
            };

            // Properties are set before reading because the readers use Name, Version and Project
            // from the instance.
            ReadSectionsFromTemplate(template, type);

            return type;
        }

        //This could be used to reload the description for the element in case of any changes made to
        //template file externally.
        public void ReloadOutputGenieSectionAndDescriptionFromTemplate()
        {
            // Rereads only outputs, genies and the description; parameter groups and input data
            // stay as they are, and usages found in output filters are added to those existing
            // groups.
            if (string.IsNullOrWhiteSpace(SavedTemplatePath))
            {
                throw new ArgumentException("No template specified", "templateFilePath");
            }
            else if (!File.Exists(SavedTemplatePath))
            {
                throw new ArgumentException("Template file is missing", "templateFilePath");
            }
            var templateDocument = XDocument.Load(SavedTemplatePath);
            var template = ValidateTemplateDoc(templateDocument);
            // Outputs and states are cleared before reading so that elements are not doubled;
            // elements without an item get freshly generated item names each time.
            _items.Clear();
            _states.Elements.Clear();
            _genies.Clear();
            ReadOutputs(template);
            ReadGenies(template);
            Description = template.Attribute("desc").Value;
        }

        private static XElement ValidateTemplateDoc(XDocument templateDoc)
        {
            bool invalid = false;
            var schemaSet = LoadTemplateSchema();
            // Validation messages are compared as literal English text, so the UI culture is set
            // to invariant for the call and restored in the finally block even when Validate
            // throws.
            var previousUICulture = Thread.CurrentThread.CurrentUICulture;
            Thread.CurrentThread.CurrentUICulture = CultureInfo.InvariantCulture;
            try
            {
            // Tolerates only the two listed schema messages, so a template with no output or with
            // a genie directly after the inputs still validates.
            templateDoc.Validate(schemaSet, (o, e) =>
            {
                //Allow templates to have no-outputs or missing <output> to allow .xml containing only the inputs to pass validation
                if (e.Message != "The element 'template' has incomplete content. List of possible elements expected: 'output'." && e.Message != "The element 'template' has invalid child element 'genie'. List of possible elements expected: 'output'.")
                {
                    // Any other schema error marks the document invalid, and the code below then
                    // throws "Not a template".
                    invalid = true;
                }
            }
            );
            }
            finally
            {
                Thread.CurrentThread.CurrentUICulture = previousUICulture;
            }
            XElement template = null;
            if (!invalid)
            {
                template = templateDoc.Root;
            }

            // Rejects both an invalid document and a valid one whose root element is not named
            // "template".
            if (template == null || template.Name != "template")
            {
                throw new InvalidOperationException("Not a template");
            }
            return template;
        }

        /// <summary>
        /// The order matters: ReadInputs creates groups from input arrays before FindParameters
        /// fills them, and ReadOutputs comes last so that filter references find those groups.
        /// ReadParams only fills an empty Name, so it changes nothing when LoadFromTemplate has
        /// already set one.
        /// </summary>
        private static void ReadSectionsFromTemplate(XElement template, EquipmentType type)
        {
            type.ReadParams(template);
            type.ReadInputs(template);

            //Add only the default fields for references
            type.ReferencedFields.AddRange(DbfDefinitions.ReferenceableEquipmentFields);

            //Analyse which field references are used over
            type.FindParameters(template);

            type.ReadOutputs(template);
            type.ReadGenies(template);
        }

        public static string GetTemplatePath(string templateFile, string projectPath, string userPath)
        {
            // A trailing backslash is added so that "[USER]" or "[USER]:" followed by a file name
            // joins correctly. Any doubled backslash that results is then collapsed, except a
            // leading network prefix of the user path. For example,
            // "[USER]:Pump.xml" with "C:\U" gives "C:\U\Pump.xml".
            var normalizedPath = userPath.EndsWith(@"\") ? userPath : userPath + @"\";
            // Without the placeholder the file is taken relative to the project folder;
            // Path.Combine returns templateFile unchanged when it is already rooted.
            if (!_userPathRegex.IsMatch(templateFile))
            {
                return Path.Combine(projectPath, templateFile);
            }
            var collapsedPath = _userPathRegex.Replace(templateFile, normalizedPath).Replace(@"\\", @"\");
            // For a network user path "\\srv\U" and "[USER]Pump.xml", collapsing gives
            // "\srv\U\Pump.xml" and the extra leading backslash restores "\\srv\U\Pump.xml".
            return userPath.StartsWith(@"\\") && collapsedPath.StartsWith(@"\") ? @"\" + collapsedPath : collapsedPath;
        }

        private static XDocument CreateEmptyTemplateDoc(string typeName)
        {
            // No version attribute is written, so the new file loads as version 1.0; it has no
            // output elements, which the validator allows.
            var template = new XElement("template",
                    new XAttribute("desc", string.Empty),
                    new XElement("param",
                        new XAttribute("name", "type"),
                        XmlHelpers.NamedElement("string", "name", typeName),
                        XmlHelpers.NamedElement("string", "ref", typeName),
                        XmlHelpers.NamedElement("string", ParameterDefinitionsSectionName, string.Empty)
                        ),
                    new XElement("input",
                        new XAttribute("name", InputNodeName),
                        new XAttribute("file", "equip.dbf"),
                        new XAttribute("desc", "Equipment Database")
                        )
                );
            return new XDocument(template);
        }

        public void SetDefaultFields(bool allFields)
        {
            ReferencedFields.Clear();
            // Passing true selects the fields flagged IsNormal, and false selects the ones flagged
            // IsExtended; any previous selection is discarded.
            ReferencedFields.AddRange(DbfDefinitions.ReferenceableEquipmentFields.Where(f => (allFields ? f.IsNormal : f.IsExtended)));
        }

        public void AddParameterGroup(ParameterGroup group)
        {
            ParameterGroups.Add(group);
            // A group without a path gets "equipment.parameter" on 2.0 types and "equipment"
            // otherwise; a path that is already set is kept.
            group.Path = string.IsNullOrEmpty(group.Path) ? ParameterTableEnabled ? "equipment.parameter" : InputNodeName : group.Path;
            if (group.SourceExpression == null)
            {
                // The default source reads the group out of param_list; for a group named "Alarm"
                // the lookup text is "{equipment.param_list[Alarm]}", with ":" and "," as
                // separators, built after Path has been set.
                group.SourceExpression = new ToPropertyExpression(group.FullName, new[] { $"{{equipment.param_list[{group.Name}]}}", ":", "," });
            }
        }

        public Parameter FindParameter(LookupExpression expr)
        {
            Parameter param = null;
            var arrayParts = expr.ArrayName.Split('.');
            // Only the last dotted segment is compared with group names, so
            // "equipment.parameter.Alarm" and "Alarm" both find the "Alarm" group.
            var lastName = arrayParts[arrayParts.Length - 1];
            // The group must already contain the parameter name; otherwise the result is null and
            // an info line is logged, even when a group of that name exists.
            var group = ParameterGroups.FirstOrDefault(g => g.Name == lastName && g.Parameters != null && g.Parameters.Any(p => p.Name == expr.ParamName));
            if (group != null)
            {
                param = group.Parameters.FirstOrDefault(p => p.Name == expr.ParamName);
            }
            else
            {
                _logger.Info("Type {0} - Param reference with no associated group found: {1}", Name, expr.ArrayName);
            }
            return param;
        }

        public void Delete()
        {
            // A type never saved to the table has no SavedName, so only its template file is
            // removed.
            if (!string.IsNullOrWhiteSpace(SavedName))
            {
                var nameKeyPair = new CommandParameter("NAME", SavedName, DbfDefinitions.EqtypeNameSize);

                var whereParams = new CommandParameter[]
                {
                    nameKeyPair,
                };

                var command = new Command(CommandType.Delete, "eqtype.dbf", null, whereParams);

                try
                {
                    // Table errors are wrapped in SaveFailedException and leave the template file
                    // in place, because it is deleted only after the row.
                    Project.DbfOperations.ExecuteCommand(Project.ProjectPath, command);
                }
                catch (Exception ex)
                {
                    throw new Equipment.SaveFailedException("Deleting equipment type failed. This is usually an indication that file has been opened by other application or one of your fields is too long. See InnerException for details.", ex);
                }
            }

            if (!string.IsNullOrWhiteSpace(SavedTemplatePath))
            {
                File.Delete(SavedTemplatePath);
            }
        }

        public void Save()
        {
            // Only the DBF variant is persisted; for any other variant Save does nothing.
            if (Variant == TypeVariant.DbfType)
            {
                if (string.IsNullOrEmpty(TemplateFile) || Name != SavedName)
                {
                    // A rename or a missing file name resets the template name to "Name.xml",
                    // without a "[USER]" prefix.
                    TemplateFile = Name + ".xml";
                }
                // The template is written before the table row; if it throws, the row keeps its
                // previous values.
                SaveTemplate();
                SaveDbf();
            }
        }

        public int Upgrade()
        {
            if (IsUpgradable)
            {
                // Version is raised first so that ParameterTableEnabled is true for the rest of
                // the upgrade and for Save.
                Version = "2.0";
                IsUpgrading = true;
                var parameterLookup = ParameterGroups.Skip(1).ToDictionary(g => g.Name, g => $"parameter.{g.Name}"); // Parameters were a toplevel array, now promoted to a subsection
                // For a group named "Alarm" the lookup maps "Alarm" to "parameter.Alarm" and
                // "equipment.Alarm" to "equipment.parameter.Alarm", matched case-insensitively;
                // the first group, param_list, is left out.
                parameterLookup = parameterLookup.Concat(ParameterGroups.Skip(1).ToDictionary(g => $"equipment.{g.Name}", g => $"equipment.parameter.{g.Name}"))
                    .ToDictionary(x => x.Key, x => x.Value, StringComparer.InvariantCultureIgnoreCase); // Input fields now a subsection with parameter groups
                // References are rewritten in every element of every item and in the states, then
                // in the first argument of each stored array, and then in input-section strings
                // and calculators.
                Items.ForEach(i => i.Elements.ForEach(e => e.Upgrade(v => UpgradeParameterReference(v, parameterLookup))));
                States.Elements.ForEach(e => e.Upgrade(v => UpgradeParameterReference(v, parameterLookup)));
                _arrays.ToList().ForEach(a => a.Value.Params[0] = UpgradeParameterReference(a.Value.Params[0], parameterLookup));
                _inputSectionStrings.Keys.ToList().ForEach(k => _inputSectionStrings[k] = UpgradeParameterReference(_inputSectionStrings[k], parameterLookup));
                _inputSectionCalculators.Keys.ToList().ForEach(k => _inputSectionCalculators[k] = UpgradeParameterReference(_inputSectionCalculators[k], parameterLookup));
                _arrays.ToList().ForEach(a => _inputSectionArrays.Add(a.Key, a.Value.ToString())); // Input section arrays no longer use {...} syntax
                // Arrays are emptied after conversion because a 2.0 input section writes only
                // _inputSectionArrays.
                _arrays.Clear();
                Save();
                _logger.Info("Type '" + Name + " (" + TemplateFile + ")' has been upgraded to version " + Version);
            }
            // IsUpgrading is set only here and never cleared, so once a type has been upgraded
            // every later call also returns 1.
            return IsUpgrading ? 1 : 0;
        }

        private string UpgradeParameterReference(string value, Dictionary<string, string> parameterLookup)
        {
            FieldValueParser fvp = new FieldValueParser();
            // Text that does not parse is returned unchanged.
            if (fvp.Parse(value))
            {
                foreach (var expr in fvp.Expressions)
                {
                    if (expr is LookupExpression)
                    {
                        var literalExpression = expr as LookupExpression;
                        if (parameterLookup.ContainsKey(literalExpression.ArrayName))
                        {
                            // Lookups are renamed in place inside the parsed expressions, and the
                            // text is then rebuilt from them by fvp.ToString.
                            literalExpression.ArrayName = parameterLookup[literalExpression.ArrayName];
                        }
                    }
                    else if (expr is FunctionExpression)
                    {
                        var functionExpression = expr as FunctionExpression;
                        // Function arguments are handled recursively, but only the first argument
                        // is rewritten.
                        functionExpression.Params[0] = UpgradeParameterReference(functionExpression.Params[0], parameterLookup);
                    }
                }
                return fvp.ToString();
            }
            return value;
        }

        #endregion Public Methods

        #region Private Methods

        private void SaveDbf()
        {
            Command command;
            // A type that has never been saved is inserted; otherwise the row whose name equals
            // SavedName is updated, so a rename changes the key in place. The size constants are
            // passed with each value.
            if (string.IsNullOrWhiteSpace(SavedName))
            {
                var parameters = new CommandParameter[]
                {
                    new CommandParameter("name", Name, DbfDefinitions.EqtypeNameSize),
                    new CommandParameter("template", TemplateFile, DbfDefinitions.EqtypeTemplateSize),
                    new CommandParameter("comment", Description, DbfDefinitions.EqtypeCommentSize)
                };
                command = new Command(CommandType.Insert, "eqtype.dbf", parameters, null);
            }
            else
            {
                var columns = new CommandParameter[]
                {
                    new CommandParameter("name", Name, DbfDefinitions.EqtypeNameSize),
                    new CommandParameter("template", TemplateFile, DbfDefinitions.EqtypeTemplateSize),
                    new CommandParameter("comment", Description, DbfDefinitions.EqtypeCommentSize)
                };
                var whereParams = new CommandParameter[]
                {
                    new CommandParameter("name", SavedName, DbfDefinitions.EqtypeNameSize)
                };

                command = new Command(CommandType.Update, "eqtype.dbf", columns, whereParams);
            }

            try
            {
                Project.DbfOperations.ExecuteCommand(Project.ProjectPath, command);
            }
            catch (Exception ex)
            {
                throw new Equipment.SaveFailedException("Saving equipment type failed. This is usually an indication that file has been opened by other application or one of your fields is too long. See InnerException for details.", ex);
            }

            // SavedName changes only after the command succeeds, so a failed save still targets
            // the old row on the next attempt.
            SavedName = Name;
        }

        private void SaveTemplate()
        {
            var templateFilePath = SavedTemplatePath;
            // A renamed or never-saved type is written to "Name.xml" in the project folder, not
            // the user folder; otherwise the file is overwritten in place.
            if (Name != SavedName || string.IsNullOrEmpty(templateFilePath))
            {
                templateFilePath = Path.Combine(Project.ProjectPath, Name + ".xml");
            }
            // Element order in the file: the type param with the parameter definitions, the input
            // section, each item's output elements, the state elements, then the genies.
            var template = new XElement("template",
                    new XAttribute("version", Version ?? "1.0"),
                    new XAttribute("desc", Description ?? string.Empty),
                    new XElement("param",
                        new XAttribute("name", "type"),
                        XmlHelpers.NamedElement("string", "name", Name),
                        XmlHelpers.NamedElement("string", "ref", Name),
                        XmlHelpers.NamedElement("string", "blank", string.Empty),
                        XmlHelpers.NamedElement("string", "wildcard", string.Empty),
                        XmlHelpers.NamedElement("string", ParameterDefinitionsSectionName, GetParameterDefs())
                        ),
                    GetEquipmentInputSection(),
                    Items.SelectMany(i => i.Elements, (i, e) => e.ToXml()),
                    States.Elements.Select(s => s.ToXml()),
                    Genies.Select(g => g.ToXml()));

            var templateDoc = new XDocument(template);
            templateDoc.Save(templateFilePath);

            // The old file is removed only after the new one has been written, and only when the
            // path changed.
            if (!string.IsNullOrWhiteSpace(SavedTemplatePath) && templateFilePath != SavedTemplatePath)
            {
                File.Delete(SavedTemplatePath);
            }

            SavedTemplatePath = templateFilePath;
        }

        private string GetParameterDefs()
        {
            // Includes the param_list group's parameters; for example, group "Alarm" with
            // parameter "Limit", default "5" and options "5" and "10" gives
            // "Alarm.Limit=5;Alarm.Limit=10".
            return string.Join(";", ParameterGroups.SelectMany(g => g.Parameters).Select(GetParameterJointOptions));
        }

        private string GetParameterJointOptions(Parameter p)
        {
            var output = p.Group.Name + "." + p.Name + "=" + p.Default;
            if (p.Options == null)
            {
                return output;
            }

            var additionalOptions = string.Join(";",
                p.Options.Where(o => !string.Equals(o, p.Default, StringComparison.InvariantCultureIgnoreCase))
                .Select(o => string.Format("{0}.{1}={2}", p.Group.Name, p.Name, o))
            );

            if (!string.IsNullOrWhiteSpace(additionalOptions))
            {
                output += ";" + additionalOptions;
            }

            return output;
        }

        private static XmlSchemaSet LoadTemplateSchema()
        {
            if (_templateSchema == null)
            {
                try
                {
                    Assembly _assembly;
                    _assembly = typeof(EquipmentType).Assembly;
                    var resources = _assembly.GetManifestResourceNames();
                    // First throws when no manifest resource ends in "TagGen.xsd"; that exception
                    // is caught below, logged, and null is returned.
                    var resourceName = resources.First(n => n.EndsWith("TagGen.xsd"));
                    var stream = _assembly.GetManifestResourceStream(resourceName);
                    _templateSchema = new XmlSchemaSet();
                    _templateSchema.Add("", XmlReader.Create(stream));
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "Loading template schema failed");
                }
            }
            return _templateSchema;
        }

        private void ReadParams(XElement template)
        {
            if (string.IsNullOrWhiteSpace(Name))
            {
                // Takes the name from the "name" string of the "type" param, and only when no name
                // was set beforehand.
                var name = template.Elements("param").First(e => e.Attribute("name").Value == "type").Elements("string").First(e => e.Attribute("name").Value == "name").Value;
                Name = name;
            }
        }

        private void FindParameters(XElement template)
        {
            var type = template.Elements("param").First(e => e.Attribute("name").Value == "type");
            var paramDefs = type.Elements("string").FirstOrDefault(e => e.Attribute("name").Value == ParameterDefinitionsSectionName);
            // Splits "Alarm.Limit=5" into group "Alarm", parameter "Limit" and value "5"; the
            // "=value" part is optional.
            var parameterDefRegex = new Regex("(?<groupName>[^.]*)\\.(?<paramName>[^=]*)(=(?<defValue>.*))?", RegexOptions.Compiled);
            if (paramDefs != null)
            {
                foreach (var paramDef in paramDefs.Value.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    var match = parameterDefRegex.Match(paramDef);
                    if (match.Success)
                    {
                        var groupName = match.Groups["groupName"].Value;
                        var paramName = match.Groups["paramName"].Value;
                        var defMatch = match.Groups["defValue"];

                        // Definitions are attached only to groups that already exist; unknown
                        // groups are logged as a warning and skipped.
                        ParameterGroup group = ParameterGroups.SingleOrDefault(g => g.Name == groupName);
                        if (group != null)
                        {
                            Parameter param = group.Parameters.FirstOrDefault(p => p.Name == paramName);
                            if (param == null)
                            {
                                param = new Parameter { Name = paramName, Group = group };
                                group.Parameters.Add(param);
                            }

                            if (defMatch.Success)
                            {
                                // The first value seen becomes the default and later ones only add
                                // options; for "Alarm.Limit=5;Alarm.Limit=10" the default is "5"
                                // and the options are "5" and "10".
                                param.Default = param.Default ?? defMatch.Value;

                                // An empty value such as "Alarm.Limit=" sets an empty default but
                                // adds no option.
                                if (!string.IsNullOrWhiteSpace(defMatch.Value))
                                {
                                    param.Options = param.Options ?? new List<string>();

                                    if (!param.Options.Contains(defMatch.Value))
                                    {
                                        param.Options.Add(defMatch.Value);
                                    }
                                }
                            }
                        }
                        else
                        {
                            _logger.Warn("Parameter definition [{0}] with unknown group", paramDef);
                        }
                    }
                }
            }
        }

        private void ReadInputs(XElement template)
        {
            var inputTables = template.Elements("input").Concat(template.Elements("output")); // Technically this should only be found in the 'input' section, but since we are still parsing any input fields in the 'output' part, it is done here for backwards compatibility
            foreach (var inputTable in inputTables)
            {
                var inputName = inputTable.Attribute("name").Value;

                foreach (var e in inputTable.Elements())
                {
                    var inputFieldName = e.Attribute("name").Value;
                    // For input "equipment", field "tag" becomes "equipment.tag", while
                    // "equipment.tag" is kept as it is.
                    var namePath = inputFieldName.StartsWith($"{inputName}.") ? inputFieldName : $"{inputName}.{inputFieldName}";

                    // The parameter table is kept separately and skips the array and usage scans
                    // that run for other input fields.
                    if (!ReadParameterTable(e, inputName))
                    {
                        _referenceableItems.Add(namePath);
                        FindArray(e, inputName);
                        FindParameterUsages(e.Value, true);
                    }
                }
            }

            foreach (var inputTable in template.Elements("input"))
            {
                var inputName = inputTable.Attribute("name").Value;
                foreach (var e in inputTable.Elements()) // Parse for strings and calculators only in the 'input' segment - referring to @{strings} or @{calculators} from the 'output' section is not possible
                {
                    FindStringOrCalculator(e, inputName);
                }
            }
        }

        private bool ReadParameterTable(XElement e, string namePath)
        {
            // Anything other than a "table" element named "parameter" returns false, so the caller
            // treats it as an ordinary field.
            if (e.Name != "table" || !e.Attribute("name").Value.Equals(ParameterTableNodeName, StringComparison.InvariantCultureIgnoreCase))
            {
                return false;
            }
            parameterTable = Element.ReadTableXml(e, namePath, this);
            return parameterTable != null;
        }

        private void FindParameterUsages(string elementValue, bool fromInputSection = false)
        {
            //Need to find references to the param groups
            FieldValueParser fvp = new FieldValueParser();
            fvp.Parse(elementValue);
            foreach (var expr in fvp.Expressions)
            {
                if (expr is LookupExpression)
                {
                    var lookupExpression = expr as LookupExpression;
                    // Groups match on FullName; values from the input section may also use the
                    // bare group name.
                    var group = ParameterGroups.FirstOrDefault(g => g.FullName == lookupExpression.ArrayName || (fromInputSection && g.Name == lookupExpression.ArrayName));
                    // Each new lookup adds one parameter to the group, and a name the group
                    // already has is not added again.
                    if (group != null && !group.Parameters.Any(parameter => parameter.Name == lookupExpression.ParamName))
                    {
                        group.Parameters.Add(new Parameter { Name = lookupExpression.ParamName, Group = group });
                    }
                }
                else if (expr is FunctionExpression)
                {
                    // Before version 2.0, ToProperty expressions are not searched for parameters.
                    if (!ParameterTableEnabled && (expr as FunctionExpression) is ToPropertyExpression)
                    {
                        continue;
                    }
                    // Only the first argument of a function is searched, recursively.
                    FindParameterUsages((expr as FunctionExpression).Params[0], fromInputSection);
                }
            }
        }

        private void FindArray(XElement e, string namePath)
        {
            if (e.Name != "array")
            {
                return;
            }

            var groupName = e.Attribute("name").Value;

            // On 2.0 types the raw array text is stored as it is; param_list is skipped because
            // GetTopLevelParameterArrayXml regenerates it on save.
            if (ParameterTableEnabled)
            {
                if (groupName != "param_list")
                {
                    _inputSectionArrays[groupName] = e.Value;
                }
                return;
            }

            FieldValueParser fvp = new FieldValueParser { IsArray = true };
            // Array text that does not parse is ignored.
            if (!fvp.Parse(e.Value))
            {
                return;
            }

            FunctionExpression expr = (FunctionExpression)fvp.Expressions.FirstOrDefault();
            var paramsToProperty = expr as ToPropertyExpression;
            _logger.Debug("Type {0}: Array found {1}|{2}|{3}", Name, groupName, expr.Name, expr);
            if (paramsToProperty != null)
            {
                // Looking for the parameter array so we can process the init values
                if (ParameterGroups.All(g => g.Name != groupName))
                {
                    var group = new ParameterGroup { Name = groupName, SourceExpression = paramsToProperty, Path = namePath };
                    ParameterGroups.Add(group);
                    if (group.IsTopLevel)
                    {
                        _arrays[groupName] = expr;
                    }
                }
            }
            else
            {
                // Any other function array is kept in _arrays and written back with
                // XmlHelpers.SplitArray.
                _arrays[groupName] = expr;
            }
        }

        private void FindStringOrCalculator(XElement e, string name)
        {
            if (e.Name == "string")
            {
                _inputSectionStrings[e.Attribute("name").Value] = e.Value;
                return;
            }
            if (e.Name == "calculator")
            {
                _inputSectionCalculators[e.Attribute("name").Value] = e.Value;
            }
        }

        private void ReadOutputs(XElement template)
        {
            // Output elements without an item are held back until every output has been read, so
            // generated item names do not clash with the real items added in this loop.
            List<Element> accumulators = new List<Element>();
            foreach (var outputTable in template.Elements("output"))
            {
                var element = Element.ReadXml(outputTable, this);
                if (element.Item == null)
                {
                    //Handle the states table
                    if (element.DbfName.Equals(DbfDefinitions.DbfNameEquipmentStates, StringComparison.CurrentCultureIgnoreCase))
                    {
                        element.Item = _states;
                        _states.Elements.Add(element);
                    }
                    else
                    {
                        accumulators.Add(element);
                    }
                }
                else
                {
                    element.Item.Elements.Add(element);
                    if (!Items.Contains(element.Item))
                    {
                        Items.Add(element.Item);
                    }
                }
                // Output filters match groups only by FullName, because fromInputSection is false
                // here.
                FindParameterUsages(element.Filter);
            }

            foreach (var acc in accumulators)
            {
                // The accumulator table gets names based on "_Accumulator"; any other table
                // without an item gets names based on "_Item".
                var suffix = acc.DbfName.Equals(DbfDefinitions.DbfNameAccumulator, StringComparison.InvariantCultureIgnoreCase) ? "_Accumulator" : "_Item";
                var item = new Item
                    {
                        Type = this,
                        Name = GenerateDummyItemName(suffix),
                        GeneratedByEquipmentEditor = true
                    };
                acc.Item = item;
                item.Elements.Add(acc);
                // Generated items are inserted at the front, so the last such output read ends up
                // first in Items.
                Items.Insert(0, item);
            }
        }

        private void ReadGenies(XElement template)
        {
            foreach (var genieXml in template.Elements("genie"))
            {
                var genie = Genie.ReadXml(genieXml, this);
                // A genie already present in the list, as decided by Contains, is not added a
                // second time.
                if (!Genies.Contains(genie))
                {
                    Genies.Add(genie);
                }
            }
        }

        private string GenerateDummyItemName(string baseName)
        {
            // A candidate name is rejected when any existing item has it, ignoring case.
            return StringExtensions.MakeUnique(baseName, "{0}_{1}",
                n => Items.Any(t => t.Name.Equals(n, StringComparison.InvariantCultureIgnoreCase)));
        }

        private XElement GetEquipmentInputSection()
        {
            // Version 2.0 writes the fields, the parameter table, the generated param_list array,
            // and then the raw arrays, strings and calculators. Earlier versions write the fields,
            // the top-level groups, the parsed arrays, the other groups, and then the strings and
            // calculators.
            if (ParameterTableEnabled)
            {
                return new XElement("input",
                new XAttribute("name", InputNodeName),
                new XAttribute("file", "equip.dbf"),
                new XAttribute("desc", "Equipment Database"),
                DbfDefinitions.InputSectionEquipmentFields.Where(field => field != null).Select(
                (field) => field.Name.Equals("type", StringComparison.InvariantCultureIgnoreCase) ? XmlHelpers.LoadField(field.Name, "{type.name}") : XmlHelpers.NamedElement("field", field.Name, null)),
                GetParameterTableSection(),
                GetTopLevelParameterArrayXml(),
                _inputSectionArrays.Select(XmlHelpers.WriteArrayXml),
                _inputSectionStrings.Select(XmlHelpers.WriteStringXml),
                _inputSectionCalculators.Select(XmlHelpers.WriteCalculatorXml));
            }
            else
            {
                return new XElement("input",
                new XAttribute("name", InputNodeName),
                new XAttribute("file", "equip.dbf"),
                new XAttribute("desc", "Equipment Database"),
                DbfDefinitions.InputSectionEquipmentFields.Where(field => field != null).Select(
                (field) => field.Name.Equals("type", StringComparison.InvariantCultureIgnoreCase) ? XmlHelpers.LoadField(field.Name, "{type.name}") : XmlHelpers.NamedElement("field", field.Name, null)),
                ParameterGroups.Where(g => g.IsTopLevel).Select(g => g.ToXml(ParameterTableEnabled)),
                _arrays.Select(WriteArrayXml),
                ParameterGroups.Where(g => !g.IsTopLevel).Select(g => g.ToXml(ParameterTableEnabled)),
                _inputSectionStrings.Select(XmlHelpers.WriteStringXml),
                _inputSectionCalculators.Select(XmlHelpers.WriteCalculatorXml));
            }
        }

        private XElement GetParameterTableSection()
        {
            // A type without a parameter table gets a default "eqconfig" table that holds all
            // fields and is filtered to rows of this type.
            if (parameterTable == null)
            {
                parameterTable = new Element { DbfName = "eqconfig", Name = ParameterTableNodeName, Filter = "'{equipment.type}={type.name}'" };
                parameterTable.AddAllFields();
            }
            return new XElement("table",
                new XAttribute("name", parameterTable.Name),
                new XAttribute("file", parameterTable.DbfName + ".dbf"),
                new XAttribute("filter", parameterTable.Filter),
                parameterTable.Fields.Select(f => f.ToXml()),
                ParameterGroups.Select(g => g.ToXml(ParameterTableEnabled)));
        }

        private XElement GetTopLevelParameterArrayXml()
        {
            // For a top-level group and a group "Alarm", the value becomes
            // "{Concat('{parameter.ungrouped}','{Join('{parameter.Alarm}',':',',')}')}".
            var paramStrings = ParameterGroups.Select(g => $"'{{{(g.IsTopLevel ? "parameter.ungrouped" : $"Join('{{parameter.{ g.Name }}}',':',',')")}}}'");
            return new XElement("array", new XAttribute("name", "param_list")) { Value = $"{{Concat({ string.Join(",", paramStrings) })}}" };
        }

        private XElement WriteArrayXml(KeyValuePair<string, FunctionExpression> array)
        {
            // A ToProperty array named "param_list" is written as the first parameter group; any
            // other array is split from its first argument.
            if (array.Value is ToPropertyExpression && array.Value.Name == "param_list")
            {
                return ParameterGroups[0].ToXml(ParameterTableEnabled);
            }
            return XmlHelpers.SplitArray(array.Key, array.Value.Params[0]);
        }

        public EquipmentType Duplicate(string newName, bool clearTagGenLinkField)
        {
            // The clone gets its own param_list group from the constructor and no SavedName or
            // SavedTemplatePath, so its first Save inserts a new row and writes a new file.
            var clone = new EquipmentType(Variant, Version)
            {
                Description = this.Description,
                Name = newName,
                Project = this.Project
            };

            clone.Items.AddRange(Items.Select(
                    i => i.DuplicateAndMove(clone, i.Name, clearTagGenLinkField)));

            // State elements are renamed with MakeUnique against states already in the clone,
            // ignoring case.
            clone.States.Elements.AddRange(States.Elements.Select(
                    e => e.DuplicateAndMove(clone.States, e.Name.MakeUnique("{0}_{1}", n => clone.States.Elements.Any(el => el.Name.Equals(n, StringComparison.InvariantCultureIgnoreCase))), clearTagGenLinkField)));

            clone.Genies.AddRange(Genies.Select(
                    i => i.DuplicateAndMove(clone, i.BaseGenieName, clearTagGenLinkField)));

            // Parameters of param_list are moved into the clone's own first group; the remaining
            // groups are duplicated after it, so the order stays the same.
            clone.ParameterGroups[0].Parameters.AddRange(ParameterGroups[0].Parameters.Select(
                    p => p.DuplicateAndMove(clone.ParameterGroups[0])));
            clone.ParameterGroups.AddRange(ParameterGroups.Skip(1).Select(
                    g => g.Duplicate()));

            // The list is new, but it holds the same field objects as the source.
            clone.ReferencedFields.AddRange(ReferencedFields);

            clone._inputSectionCalculators = new Dictionary<string, string>(_inputSectionCalculators, StringComparer.InvariantCultureIgnoreCase);
            clone._inputSectionStrings = new Dictionary<string, string>(_inputSectionStrings, StringComparer.InvariantCultureIgnoreCase);
            clone._inputSectionArrays = new Dictionary<string, string>(_inputSectionArrays, StringComparer.InvariantCultureIgnoreCase);
            // Stored arrays are rebuilt from their expression type name, name and arguments rather
            // than shared with the source. The parameter table element is not copied, so a 2.0
            // clone writes the default eqconfig table when saved.
            clone._arrays.Clear();
            foreach (var array in _arrays)
            {
                clone._arrays.Add(array.Key, FunctionExpression.Create(array.Value.GetType().Name,
                    array.Value.Name, array.Value.Params));
            }
            // The clone is registered in the project at once, before it is saved.
            Project.EquipmentTypes.Add(clone);
            return clone;
        }

        public virtual Item AddNewItem(string dbfName, string itemName, string elementName)
        {
            var item = new Item
            {
                Name = itemName,
                Type = this
            };
            // The new item holds one element whose filter selects rows of this type, and it starts
            // with the element's default fields.
            var element = new Element
            {
                DbfName = dbfName,
                Name = elementName,
                Item = item,
                Filter = "'{equipment.type}={type.name}'"
            };

            element.AddDefaultFields();

            item.Elements.Add(element);
            Items.Add(item);
            return item;
        }

        public virtual Genie AddNewGenie(string genieName)
        {
            var genie = new Genie
            {
                BaseGenieName = genieName,
                Type = this
            };

            Genies.Add(genie);

            return genie;
        }

        #endregion Private Methods

        #region Instance Count Methods
        public void IncrementInstanceCount()
        {
            // Increment throws only when the count is already negative.
            if (_instanceCount < 0)
            {
                throw new Exception("Invalid instance count number.");
            }
            _instanceCount++;
        }

        public void DecrementInstanceCount()
        {
            // The check runs after the decrement, so decrementing from zero throws.
            _instanceCount--;

            if (_instanceCount < 0)
            {
                throw new Exception("Invalid instance count number.");
            }
        }
        #endregion

        public void Backup()
        {
            if (SavedTemplatePath != null && File.Exists(SavedTemplatePath))
            {
                try
                {
                    // "Pump.xml" is copied to "Pump.xml.backup", overwriting any earlier backup;
                    // IO errors are logged and not rethrown, while other exception types still
                    // propagate.
                    File.Copy(SavedTemplatePath, Path.ChangeExtension(SavedTemplatePath, ".xml.backup"), true);
                }
                catch (IOException ex)
                {
                    _logger.Error("Failed to make backup of the template xml file for Equipment Type {0} - {1}", Name, ex);
                }
            }
        }
    }
}
