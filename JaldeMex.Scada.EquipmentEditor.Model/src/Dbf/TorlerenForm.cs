/*
 * Models one form of the form-definition file. Its header is parsed by regular expression into
 * menu, title and file name, and its fields are parsed from definition lines. Names from layout
 * lines mark fields as shown in the normal or extended view. Setting the file name also classifies
 * the form as alarm, variable, trend or other. A nested Field holds one column's definition and,
 * for combo fields, fetches the distinct values offered from either the shared help table or the
 * linked form's data file, cached per project.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;
using NLog;

namespace JaldeMex.Scada.EquipmentEditor.Model.Dbf
{
    public class TorlerenForm
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Matches, for example, FORM "Pumps", "Pump list", "pump", XINDEX, giving menu Pumps,
        /// title Pump list and file name pump. Without the title part, the title group is empty.
        /// The match isn't anchored, so leading text is allowed.
        /// </summary>
        private static readonly Regex FormHeaderRegex = new Regex("FORM \"(?<menu>[^\"]*)\", (\"(?<title>[^\"]*)\", )?\"(?<filename>[^\"]*)\", \\w*INDEX",
            RegexOptions.Compiled | RegexOptions.IgnoreCase);

        private const string FormFieldRegexText = @"
									(?<fieldno>\d*):\s*                         # Field number (digits)
									""(?<field>\w*)"",\s*                       # Field name (alphanumeric string in quotes)
									(?<width>\d*),\s*                           # Field width (digits)
									(?<mode>\w*)                                # Mode (alphanumeric string)
									(,\s*(?<notsearchable>not_searchable))?     # Optional: literal not_searchable
									(,\s*                                       # Optional group: Combo box help
										""(?<comboform>[^""]*)"",\s*            # Combo box source form
										""(?<combofield>[^""]*)""               # Combo box source field
										(,\s.*""(?<combofilter>[^""]*)"")?      # Optional: filter string (not documented?)
									)?
									;";

        private static readonly Regex FormFieldRegex = new Regex(FormFieldRegexText, RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.IgnorePatternWhitespace);
        public string Menu { get; set; }

        public string Title { get; set; }

        /// <summary>
        /// Drops one trailing lowercase s, so "Pumps" gives "Pump", while "PUMPS" comes back
        /// unchanged.
        /// </summary>
        public string SingularTitle
        {
            get
            {
                if (Title.EndsWith("s"))
                {
                    return Title.Substring(0, Title.Length - 1);
                }

                return Title;
            }
        }

        private string _filename;

        public string Filename
        {
            get => _filename;
            // Setting the file name recomputes Type, so the two always agree.
            set
            {
                _filename = value;
                Type = GetTypeFromFileName(_filename);
            }
        }

        public TorlerenFormType Type { get; private set; }

        private readonly List<Field> _fields = new List<Field>();

        public List<Field> Fields => _fields;

        public bool HasItemField => Fields.Any(f => f.Name.Equals("ITEM", StringComparison.InvariantCultureIgnoreCase));

        public static TorlerenForm ParseHeader(string header)
        {
            var match = FormHeaderRegex.Match(header);

            if (match.Success)
            {
                var cf = new TorlerenForm
                {
                    Menu = match.Groups["menu"].Value,
                    Title = match.Groups["title"].Value,
                    Filename = match.Groups["filename"].Value
                };

                return cf;
            }

            Logger.Debug($"Can't parse <FORM> from Torleren.frm. Form header: {header}.");
            return null;
        }

        /// <summary>
        /// Compares the lowercased name against fixed lists; for example, "TSANA" is an alarm form,
        /// "spc" a trend form, and any unlisted name is Other. A null name throws
        /// NullReferenceException.
        /// </summary>
        public static TorlerenFormType GetTypeFromFileName(string fileName)
        {
            var type = TorlerenFormType.Other;
            switch (fileName.ToLowerInvariant())
            {
                case "digalm":
                case "anaalm":
                case "advalm":
                case "argdig":
                case "hresalm":
                case "tsana":
                case "tsdig":
                    type = TorlerenFormType.Alarm;
                    break;
                case "variable":
                    type = TorlerenFormType.Variable;
                    break;
                case "trend":
                case "spc":
                    type = TorlerenFormType.Trend;
                    break;
            }

            return type;
        }

        public Field TryParseField(string line)
        {
            try
            {
                var match = FormFieldRegex.Match(line);
                if (match.Success)
                {
                    var name = match.Groups["field"].Value;
                    var fieldId = int.Parse(match.Groups["fieldno"].Value);
                    Field result;
                    var width = int.Parse(match.Groups["width"].Value);
                    var mode = match.Groups["mode"].Value;
                    var comboForm = match.Groups["comboform"];
                    var comboField = match.Groups["combofield"];

                    if (comboForm.Success && comboField.Success)
                    {
                        result = new Field(name, fieldId, width, mode, true, comboForm.Value, comboField.Value);
                    }
                    else
                    {
                        result = new Field(name, fieldId, width, mode);
                    }
                    return result;
                }
            }
            catch (Exception)
            {
                // Ignored
            }

            return null;
        }

        // Returns a dictionary with display name, id
        public Dictionary<string, int> ParseFormLayout(string line)
        {
            var result = new Dictionary<string, int>();
            // Surrounding quotes are removed, then the {...} groups are taken in pairs as a name
            // followed by an id; an odd count yields an empty result. For example, {Pump
            // name}{3}{}{4} maps "Pump name" to 3 and, because the second name is blank, maps
            // field 4's own name to 4.
            line = line.Trim('"');

            var items = Regex.Matches(line, @"\{(?<item>[^}]*)\}").Cast<Match>().Select(m => m.Groups["item"].Value).ToArray();

            if (items.Length % 2 == 0)
            {
                //Conforms to format is correct
                for (var i = 0; i < items.Length; i = i + 2)
                {
                    // A bad entry, such as a non-numeric id or a blank name whose id matches no
                    // field, is skipped on its own. A repeated name keeps the last id.
                    try
                    {
                        var id = int.Parse(items[i + 1]);
                        var name = items[i].Trim();

                        if (string.IsNullOrEmpty(name))
                        {
                            name = Fields.First(f => f.Id == id).Name;
                        }

                        result[name] = id;
                    }
                    catch
                    {
                    }
                }
            }

            return result;
        }


        /// <summary>
        /// One column of a form as defined by a field line. Display and extended names are filled
        /// in later from the layout sections and decide whether the field counts as normal,
        /// extended or hidden.
        /// </summary>
        public class Field
        {
            public Field(string name, int id, int width, string mode, bool hasCombo = false, string comboFormName = "", string comboField = "")
            {
                Name = name;
                Id = id;
                Width = width;
                Mode = mode;
                HasCombo = hasCombo;
                ComboFormName = comboFormName;
                ComboField = comboField;
                // The help-table case is fixed at construction; it applies when the combo form
                // name is SCADAHELP in any case.
                _isComboScadaHelp = ComboFormName.Equals("SCADAHELP", StringComparison.InvariantCultureIgnoreCase);
            }

            public string Name { get; private set; }

            public int Id { get; private set; }

            public string DisplayName { get; set; }

            public string ExtendedName { get; set; }

            public int Width { get; private set; }

            public string Mode { get; private set; }

            public bool IsNormal => !string.IsNullOrEmpty(DisplayName);

            public bool IsExtended => !string.IsNullOrEmpty(ExtendedName);

            public bool IsHidden => !IsNormal && !IsExtended;

            /// <summary>
            /// Prefers the normal-view name, then the extended one, and gives an empty string for
            /// hidden fields.
            /// </summary>
            public string FriendliestName
            {
                get
                {
                    if (IsNormal)
                    {
                        return DisplayName;
                    }
                    else if (IsExtended)
                    {
                        return ExtendedName;
                    }

                    return string.Empty;
                }
            }

            public bool HasCombo { get; private set; }

            public string ComboFormName { get; private set; }

            public string ComboField { get; private set; }

            public TorlerenForm ComboForm { get; private set; }

            public void LinkCombo(TorlerenForm comboForm)
            {
                ComboForm = comboForm;
            }

            private readonly bool _isComboScadaHelp;
            /// <summary>
            /// Static, so the help table is loaded on first use from the first caller's ini.BinPath
            /// and then shared by every Field of every form and project.
            /// </summary>
            private static System.Data.DataTable _scadaHelpTable;

            /// <summary>
            /// Values already fetched, one list per project.
            /// </summary>
            private readonly Dictionary<TorlerenProject, IList<string>> _valuesCache = new Dictionary<TorlerenProject, IList<string>>();

            public IEnumerable<string> GetAvailableValues(TorlerenIni ini, TorlerenProject project)
            {
                if (!HasCombo)
                {
                    throw new ArgumentException("Not a combo field.");
                }
                // A combo whose target form wasn't found during linking, and which isn't a help
                // combo, offers no values.
                if (ComboForm == null && !_isComboScadaHelp)
                {
                    return new List<string>();
                }

                _valuesCache.TryGetValue(project, out var result);

                if (result == null)
                {
                    if (_isComboScadaHelp)
                    {
                        if (_scadaHelpTable == null)
                        {
                            _scadaHelpTable = project.DbfOperations.GetTable(ini.BinPath, "scadahelp.dbf", false);
                        }

                        // Keeps help-table rows whose Type equals the combo field ignoring case
                        // and whose Localize is not "1", then takes their distinct DATA values.
                        result = _scadaHelpTable.AsEnumerable().Where(row => row.Field<string>("Type".ToLowerInvariant()).Equals(ComboField, StringComparison.InvariantCultureIgnoreCase) && !row.Field<string>("Localize").Equals("1")).Select(row => row.Field<string>("DATA".ToLowerInvariant())).Distinct().ToList();
                    }
                    else
                    {
                        // Reads the linked form's data file from the project folder and takes the
                        // distinct values of the combo field column.
                        var dt = project.DbfOperations.GetTable(project.ProjectPath, ComboForm.Filename + ".dbf", false);
                        result = dt.ToColumnValues(ComboField).Distinct().ToList();
                    }

                    _valuesCache[project] = result;
                }

                // Returns a copy, so callers can't change the cached list.
                return result.ToList();
            }
        }
    }
}
