/*
 * Loads a text form-definition file into a static registry of TorlerenForm objects and exposes
 * field lists and field widths taken from it. ReadTorlerenFrm parses the file line by line,
 * collecting each form's field definitions and layout names. It then links every combo field to
 * the form whose menu it names. Last, it caches twelve field widths from the equip, eqconfig,
 * eqtype and changes forms. The field-list properties filter the equip form's fields against fixed
 * name lists and fall back to a new empty list when that form is absent.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace JaldeMex.Scada.EquipmentEditor.Model.Dbf
{
    /// <summary>
    /// Static registry of the form-definition file's forms, keyed by file name ignoring case,
    /// together with the field widths cached from them. All of this is valid only after
    /// ReadTorlerenFrm.
    /// </summary>
    public static class DbfDefinitions
    {
        public static Dictionary<string, TorlerenForm> Forms => _forms;
        public static int EquipNameSize { get; private set; }
        public static int EqconfigClusterSize { get; private set; }
        public static int EqconfigEquipSize { get; private set; }
        public static int EqconfigGroupSize { get; private set; }
        public static int EqconfigNameSize { get; private set; }
        public static int EqconfigValueSize { get; private set; }
        public static int EqtypeNameSize { get; private set; }
        public static int EqtypeTemplateSize { get; private set; }
        public static int EqtypeCommentSize { get; private set; }
        public static int ChangesNameSize { get; private set; }
        public static int ChangesKeySize { get; private set; }
        public static int ChangesRecordNoSize { get; private set; }

        /// <summary>
        /// Returns the registry's own field list, so changes made through it alter the loaded form.
        /// </summary>
        public static List<TorlerenForm.Field> AllEquipmentFields
        {
            get
            {
                if (!Forms.ContainsKey(DbfDefinitions.EquipFieldName))
                {
                    return new List<TorlerenForm.Field>();
                }

                return Forms[DbfDefinitions.EquipFieldName].Fields;
            }
        }

        /// <summary>
        /// Equip fields minus the excluded names, compared ignoring case; for example, a field
        /// named "Parent" is dropped.
        /// </summary>
        public static List<TorlerenForm.Field> ReferenceableEquipmentFields
        {
            get
            {
                if (!Forms.ContainsKey(DbfDefinitions.EquipFieldName))
                {
                    return new List<TorlerenForm.Field>();
                }

                return Forms[DbfDefinitions.EquipFieldName].Fields.Where(f => !EquipmentExcludedFieldNames.Contains(f.Name, StringComparer.InvariantCultureIgnoreCase)).ToList();
            }
        }

        // This list should contain all fields types which shall be visible
        // in component input section
        public static List<TorlerenForm.Field> InputSectionEquipmentFields
        {
            // Works like the referenceable list, except that param, type and name are let back in.
            // Of the excluded names, only parent, item, taggenlink, linked, editcode, reference
            // and composite stay hidden.
            get
            {
                if (!Forms.ContainsKey(DbfDefinitions.EquipFieldName))
                {
                    return new List<TorlerenForm.Field>();
                }

                return Forms[EquipFieldName].Fields.Where(f => !EquipmentExcludedFieldNames.Contains(f.Name, StringComparer.InvariantCultureIgnoreCase) || f.Name.Equals(ParamFieldName, StringComparison.InvariantCultureIgnoreCase) || f.Name.Equals(TypeFieldName, StringComparison.InvariantCultureIgnoreCase) || f.Name.Equals(NameFieldName, StringComparison.InvariantCultureIgnoreCase)).ToList();
            }
        }

        public static void ReadTorlerenFrm(string torlerenFrmPath)
        {
            // The registry is emptied first, so each call replaces every previously loaded form.
            _forms.Clear();
            using (var file = File.OpenRead(torlerenFrmPath))
            using (var sr = new StreamReader(file, Encoding.Default))
            {
                var line = "";
                var section = "";
                TorlerenForm currentForm = null;
                while ((line = sr.ReadLine()) != null)
                {
                    // Lines whose first non-blank character is '!' are skipped.
                    if (line.Trim().StartsWith("!"))
                    {
                        continue;
                    }

                    // A header line starts a new form; a header that fails to parse is skipped,
                    // and field lines keep going to the previous form. A later form with the same
                    // file name, in any case, replaces the earlier one.
                    if (line.ToUpperInvariant().StartsWith("FORM") && line.ToUpperInvariant().Trim().EndsWith(";"))
                    {
                        var frm = TorlerenForm.ParseHeader(line);
                        if (frm != null)
                        {
                            currentForm = frm;
                            _forms[currentForm.Filename] = currentForm;
                            section = "FIELDS";
                        }
                        continue;
                    }
                    // Lines before the first parsed header belong to no form and are ignored.
                    if (currentForm == null)
                    {
                        continue;
                    }

                    // Check for Layout sections
                    if (line.ToUpperInvariant().Trim() == "NORMAL")
                    {
                        section = "NORMAL";
                        continue;
                    }
                    if (line.ToUpperInvariant().Trim() == "EXTENDED")
                    {
                        section = "EXTENDED";
                        continue;
                    }
                    if (line.ToUpperInvariant().Trim() == "PRINT")
                    {
                        section = "PRINT";
                        continue;
                    }

                    // Each layout entry names a field by id. First throws when no field with that
                    // id has been parsed, so a form's field lines must come before its layout
                    // lines.
                    if (section == "NORMAL")
                    {
                        foreach (var layoutEntry in currentForm.ParseFormLayout(line))
                        {
                            currentForm.Fields.First(ff => ff.Id == layoutEntry.Value).DisplayName = layoutEntry.Key;
                        }
                        continue;
                    }
                    if (section == "EXTENDED")
                    {
                        foreach (var layoutEntry in currentForm.ParseFormLayout(line))
                        {
                            currentForm.Fields.First(ff => ff.Id == layoutEntry.Value).ExtendedName = layoutEntry.Key;
                        }
                        continue;
                    }

                    // Lines in the field section, and also in PRINT or any section not handled
                    // above, are tried as field definitions; lines that don't match are dropped.
                    var field = currentForm.TryParseField(line);
                    if (field != null)
                    {
                        currentForm.Fields.Add(field);
                    }
                }
            }

            // Link combos
            foreach (var field in Forms.Values.SelectMany(form => form.Fields))
            {
                if (field.HasCombo)
                {
                    // The combo target is found by menu text, not by file name, compared ignoring
                    // case. When no form matches, null is linked, and GetAvailableValues later
                    // returns an empty list for that field.
                    var comboForm = Forms.Values.FirstOrDefault(f => f.Menu.Equals(field.ComboFormName, StringComparison.CurrentCultureIgnoreCase));
                    field.LinkCombo(comboForm);
                }
            }

            // Single throws unless the form exists and has exactly one field of that name, so the
            // file must define equip, eqconfig, eqtype and changes with these fields. For example,
            // EquipNameSize becomes the width of the name field in the equip form.
            EquipNameSize = GetFieldSize(EquipFieldName, NameFieldName);
            EqconfigClusterSize = GetFieldSize("eqconfig", ClusterFieldName);
            EqconfigEquipSize = GetFieldSize("eqconfig", EquipFieldName);
            EqconfigGroupSize = GetFieldSize("eqconfig", GroupFieldName);
            EqconfigNameSize = GetFieldSize("eqconfig", NameFieldName);
            EqconfigValueSize = GetFieldSize("eqconfig", ValueFieldName);
            EqtypeNameSize = GetFieldSize("eqtype", NameFieldName);
            EqtypeTemplateSize = GetFieldSize("eqtype", TemplateFieldName);
            EqtypeCommentSize = GetFieldSize("eqtype", CommentFieldName);
            ChangesNameSize = GetFieldSize("changes", NameFieldName);
            ChangesKeySize = GetFieldSize("changes", KeyFieldName);
            ChangesRecordNoSize = GetFieldSize("changes", RecordNoFieldName);
        }

        private static readonly Dictionary<string, TorlerenForm> _forms = new Dictionary<string, TorlerenForm>(StringComparer.CurrentCultureIgnoreCase);

        public static readonly string DbfNameEquipmentStates = "eqstate";
        public static readonly string DbfNameAccumulator = "accums";
        public static readonly string DbfNameVariableTags = "variable";

        public const string TypeFieldName = "type";
        public const string ItemFieldName = "item";
        public const string NameFieldName = "name";
        public const string ParamFieldName = "param";
        public const string ParentFieldName = "parent";
        public const string EquipFieldName = "equip";
        public const string EquipmentFieldName = "equipment";
        public const string TaggenLinkFieldName = "taggenlink";
        public const string LinkedFieldName = "linked";
        public const string EditCodeFieldName = "editcode";
        public const string RefrenceFieldName = "reference";
        public const string CompositeFieldName = "composite";
        public const string ClusterFieldName = "cluster";
        public const string GroupFieldName = "group";
        public const string ValueFieldName = "value";
        public const string TemplateFieldName = "template";
        public const string CommentFieldName = "comment";
        public const string GuidFieldName = "guid";
        public const string KeyFieldName = "key";
        public const string RecordNoFieldName = "record_no";

        /// <summary>
        /// Names dropped from ReferenceableEquipmentFields; InputSectionEquipmentFields re-admits
        /// type, name and param.
        /// </summary>
        private static readonly string[] _equipmentExcludedFieldNames =
        {
            TypeFieldName,
            NameFieldName,
            ParamFieldName,
            ParentFieldName,
            ItemFieldName,
            TaggenLinkFieldName,
            LinkedFieldName,
            EditCodeFieldName,
            RefrenceFieldName,
            CompositeFieldName
        };

        private static readonly string[] _typeExcludedFieldNames =
        {
            ParamFieldName,
            ParentFieldName,
            ItemFieldName,
            EquipFieldName,
            EquipmentFieldName,
            CompositeFieldName,
            GuidFieldName
        };

        /// <summary>
        /// Both properties return the backing arrays themselves, so writing to their elements
        /// changes the lists that every caller and the field filters see.
        /// </summary>
        public static string[] EquipmentExcludedFieldNames =>
            _equipmentExcludedFieldNames;

        public static string[] TypeExcludedFieldNames => _typeExcludedFieldNames;

        /// <summary>
        /// Looks up a form by file name ignoring case; an unknown name gives a fresh empty list,
        /// and a known one gives the form's live list.
        /// </summary>
        public static List<TorlerenForm.Field> GetAllFields(string dbf)
        {
            if (!Forms.ContainsKey(dbf))
            {
                return new List<TorlerenForm.Field>();
            }

            return Forms[dbf].Fields;
        }

        private static int GetFieldSize(string dbf, string field)
        {
            return Forms[dbf].Fields.Single(f => f.Name.Equals(field, StringComparison.InvariantCultureIgnoreCase)).Width;
        }
    }
}
