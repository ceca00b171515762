/*
 * Element models one output table of an equipment type, tied to a DBF form: its fields, the item
 * it writes, a filter expression and named calculators. ReadXml and ReadTableXml build an element
 * from XML and bind each parsed Field back to it; ReadTableXml also registers parameter groups on
 * the type from array select expressions. ToXml goes the other way. It looks up the form in
 * DbfDefinitions, appends the generated ITEM, TAGGENLINK, LINKED and EDITCODE fields, marks key
 * fields and renames the element so its name is unique in the type before emitting an "output"
 * element. Other methods add default fields, copy an element onto a new item and rewrite its
 * expressions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NLog;
using JaldeMex.Scada.EquipmentEditor.Model.Dbf;
using JaldeMex.Scada.EquipmentEditor.Model.Expressions;
using JaldeMex.Scada.EquipmentEditor.Model.Xml;
using XmlHelpers = JaldeMex.Scada.EquipmentEditor.Model.Xml.XmlHelpers;

namespace JaldeMex.Scada.EquipmentEditor.Model
{
    public class Element
    {
        #region Static
        /// <summary>
        /// Filter used by the parameterless constructor; both XML readers overwrite it with the
        /// element's "filter" attribute.
        /// </summary>
        public const string DefaultFilter = "'{equipment.type}={type.name}'";
        private static readonly NLog.Logger Log = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Default value expressions keyed by DBF field name, ignoring case. EQUIP and EQUIPMENT
        /// map to the same expression, so a form gets the equipment name whichever of the two
        /// column names it uses.
        /// </summary>
        private static readonly Dictionary<string, string> DefaultFieldValueMapping = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase)
        {
            {"EQUIP", "{equipment.name}"},
            {"EQUIPMENT", "{equipment.name}"},
            {"CLUSTER", "{equipment.CLUSTER}"},
            {"UNIT", "{equipment.IODEVICE}"},
        };
        #endregion

        private readonly List<Field> _fields = new List<Field>();
        /// <summary>
        /// ToXml leaves these names out of the user field list and regenerates them from the form
        /// definition instead; matching ignores case.
        /// </summary>
        private readonly HashSet<string> _generatedFields = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase)
        {
            // Generated fields: 
            // EDITCODE - output binary code of selected props
            // LINKED - has the tag been manually linked (0-no, 1-yes)
            // TAGGENLINK - unique id for each Element
            "TAGGENLINK", "LINKED", "EDITCODE", "ITEM"
        };

        /// <summary>
        /// Calculator name to expression, keyed without regard to case, so in ReadXml a later
        /// calculator whose name differs only in case replaces the earlier one.
        /// </summary>
        public Dictionary<String, String> Calculators = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);
        
        public String Name { get; set; }

        public String DbfName { get; set; }

        public List<Field> Fields
        {
            get { return _fields; }
        }

        public Item Item { get; set; }

        public String Filter { get; set; }

        public Element()
        {
            Filter = DefaultFilter;
        }
        
        /// <summary>
        /// Reads the "file", "name" and "filter" attributes; if any is missing, .Value is read from
        /// a null attribute and throws. A field named "item" in any case becomes the element's Item
        /// rather than an entry in Fields.
        /// </summary>
        public static Element ReadXml(System.Xml.Linq.XElement output, EquipmentType type)
        {
            var dbfName = output.Attribute("file").Value;
            // Drops the extension, so "variable.dbf" becomes "variable"; the check is
            // case-sensitive, so an upper-case ".DBF" is kept.
            if (dbfName.EndsWith(".dbf")) dbfName = dbfName.Substring(0, dbfName.Length - 4);
            var element = new Element
            {
                Name = output.Attribute("name").Value,
                DbfName = dbfName,
                Filter = output.Attribute("filter").Value
            };

            foreach (var outputField in output.Elements("field"))
            {
                var field = Field.ReadXml(outputField, element, type);
                // An unresolved field is only logged and is still kept below, so a bad column does
                // not abort loading the type.
                if (field.DbfField == null)
                {
                    Log.Error("Type {0} contains an invalid field: {1}", type.Name, outputField);
                }

                if (field.Name.ToLowerInvariant() == "item")
                {
                    element.Item = Item.FromField(field, type);
                }
                else
                {
                    element.Fields.Add(field);
                }
            }

            foreach (var calculator in output.Elements("calculator"))
            {
                element.Calculators[calculator.Attribute("name").Value] = calculator.Value;
            }

            return element;
        }

        /// <summary>
        /// Unlike ReadXml, every field including "item" goes into Fields, calculators are not read,
        /// and "array" children are scanned to register parameter groups on the type.
        /// </summary>
        public static Element ReadTableXml(System.Xml.Linq.XElement table, string namePath, EquipmentType type)
        {
            var dbfName = table.Attribute("file").Value;
            if (dbfName.EndsWith(".dbf")) dbfName = dbfName.Substring(0, dbfName.Length - 4);
            var element = new Element
            {
                Name = table.Attribute("name").Value,
                DbfName = dbfName,
                Filter = table.Attribute("filter").Value
            };

            foreach (var outputField in table.Elements("field"))
            {
                var field = Field.ReadXml(outputField, element, type);
                if (field.DbfField == null)
                {
                    Log.Error("Type {0} contains an invalid table field: {1}|{2}",
                              type.Name, element.Name, outputField);
                }

                element.Fields.Add(field);
            }

            // Qualifies the path with the element name once. With namePath "pump" and name
            // "status" it becomes "pump.status"; a name already of the form "pump.status" is used
            // as it is.
            namePath = element.Name.StartsWith(namePath + ".") ? element.Name : namePath + "." + element.Name;

            // Parse all the arrays that belong to 'table'
            foreach (var array in table.Elements("array"))
            {
                var groupName = array.Attribute("name").Value;

                var parser = new FieldValueParser { IsArray = true};

                var parsed = parser.Parse(array.Value);

                if (!parsed)
                {
                    Log.Error("Type {0} found an invalid table array content: {1}|{2}|{3}",
                              type.Name, element.Name, groupName, array.Value);
                    continue;
                }

                // Only the first parsed expression is examined, and only a SelectExpression leads
                // to a group being registered.
                var exp = (FunctionExpression)parser.Expressions.FirstOrDefault();
                var selectExp = exp as SelectExpression;

                if (selectExp != null)
                {
                    Log.Debug("Type {0}: Table array found {1}|{2}|{3}|{4}", type.Name, element.Name, groupName,
                              exp.Name, exp);

                    // "ungrouped" is never registered. An existing group with the same name,
                    // compared case-sensitively, is left unchanged, so the first table to mention
                    // a group sets its Path.
                    if (groupName != "ungrouped" && type.ParameterGroups.All(g => g.Name != groupName))
                    {
                        var group = new ParameterGroup
                        {
                            Name = groupName,
                            Path = namePath,
                        };

                        type.ParameterGroups.Add(group);
                    }
                }
                else
                {
                    Log.Error("Type {0}: Table array found not supported expression: {1}|{2}|{3}|{4}",
                              type.Name, element.Name, groupName, exp.Name, exp);
                }
            }

            return element;
        }
        
        /// <summary>
        /// Produces an "output" element only for forms known to DbfDefinitions.Forms; for any other
        /// DbfName it logs and returns an XML comment instead. It changes the element: it may add a
        /// TAGGENLINK field, sets key flags and renames it.
        /// </summary>
        public System.Xml.Linq.XNode ToXml()
        {
            TorlerenForm formPath;
            // On a miss, TryGetValue leaves formPath null, which sends execution to the error
            // comment at the end.
            DbfDefinitions.Forms.TryGetValue(DbfName, out formPath); // will return false for custom tables
            if (formPath != null)
            {
                // Item must be set and have a Type, because the unique TAGGENLINK and element name
                // are computed against that type and its project.
                if (Item.Type == null)
                {
                    throw new InvalidOperationException("'No Type' is not a real type, user shouldn't be able to modify it?");
                }
                // Takes a separate list of user fields, skipping generated names and fields with
                // neither a value nor a key. Fields added to this list do not reach Fields unless
                // added there too, as TAGGENLINK is.
                var fields = Fields.Where(f => !_generatedFields.Contains(f.Name) &&
                                               !(string.IsNullOrEmpty(f.Value) && string.IsNullOrEmpty(f.Key))).ToList();

                var allFormFields = formPath.Fields;

                // Forcing torleren form fields to 'item'
                var itemDbf = allFormFields.FirstOrDefault(f => f.Name.Equals("item", StringComparison.InvariantCultureIgnoreCase));
                // The item column is written from Item.Name, unless the item was generated by the
                // equipment editor.
                if (itemDbf != null && !Item.GeneratedByEquipmentEditor)
                {
                    var field = new Field
                    {
                        Element = this,
                        DbfField = itemDbf,
                        Value = Item.Name
                    };
                    fields.Add(field);
                }

                // TAGGENLINK
                var taggenlinkDbf = allFormFields.FirstOrDefault(f => f.Name.Equals("TAGGENLINK", StringComparison.InvariantCultureIgnoreCase));
                if (taggenlinkDbf != null)
                {
                    // SingleOrDefault throws if more than one field is bound to the TAGGENLINK
                    // column.
                    var field = Fields.SingleOrDefault(@field => @field.DbfField == taggenlinkDbf);
                    if (field == null)
                    {
                        // The new identifier is also stored in Fields, so later exports reuse it
                        // instead of generating a different one.
                        field = new Field
                        {
                            Element = this,
                            DbfField = taggenlinkDbf,
                            Value = GetUniqueTaggenlink(Item.Type.Project, taggenlinkDbf),
                            Key = "true",
                            Load = "true"
                        };

                        Fields.Add(field);
                    }
                    else
                    {
                        field.Key = "true";
                    }

                    fields.Add(field);
                }

                // LINKED
                var linkedDbf = allFormFields.FirstOrDefault(f => f.Name.Equals("LINKED", StringComparison.InvariantCultureIgnoreCase));
                if (linkedDbf != null)
                {
                    // LINKED is always written as "1".
                    var field = new Field
                    {
                        Element = this,
                        DbfField = linkedDbf,
                        Value = "1"
                    };
                    fields.Add(field);
                }

                // EDITCODE
                var editCodeDbf = allFormFields.FirstOrDefault(f => f.Name.Equals("editcode", StringComparison.InvariantCultureIgnoreCase));
                // On the last field we explicitly write the field's value since we could not do it beforehand.
                if (editCodeDbf != null)
                {
                    var field = new Field
                    {
                        Element = this,
                        DbfField = editCodeDbf
                    };
                    fields.Add(field);
                    // Bitmask of the written columns: each field with a DbfField sets bit Id-1.
                    // EDITCODE is added before the sum and therefore counts itself. With fields of
                    // Ids 1 and 3 and EDITCODE at Id 5, the value is 1+4+16 = 21. This has to stay
                    // last so every earlier field is counted.
                    field.Value = string.Format("{0}", fields.Aggregate<Field, long>(0, (v, f) => v + (f.DbfField != null ? 1L << (f.DbfField.Id - 1) : 0L)));
                }
                
                // This acts on Fields, but the field objects are shared with the local list, so
                // key flags set here appear in the output.
                SetDefaultKeyFields();
                // Map remaining elements
                var fieldXml = fields.Select(f => f.ToXml());
                // Permanently renames the element so its name is unique among the type's elements
                // and states.
                Name = GetUniqueElementName(this, Item.Type);

                return new System.Xml.Linq.XElement("output",
                                      new System.Xml.Linq.XAttribute("name", Name),
                                      new System.Xml.Linq.XAttribute("file", DbfName + ".dbf"),
                                      new System.Xml.Linq.XAttribute("filter", Filter),
                                      Calculators.Select(XmlHelpers.WriteCalculatorXml),
                                      fieldXml);
            }

            var error = string.Format("Error processing element for {0}", DbfName);
            Log.Error(error);
            return new System.Xml.Linq.XComment(error);
        }

        /// <summary>
        /// Marks the key columns for the lower-cased form name when those fields exist. Unknown
        /// forms are left unchanged, and no Key flag is ever cleared.
        /// </summary>
        public void SetDefaultKeyFields()
        {
            string dbf = DbfName.ToLower();
            switch (dbf)
            {
                case "variable":
                {
                    var keyFields = new[] { "cluster", "equip", "taggenlink" };
                    foreach (var keyFieldName in keyFields)
                    {
                        var keyField = Fields.FirstOrDefault(f => f.Name.Equals(keyFieldName, StringComparison.InvariantCultureIgnoreCase));
                        if (keyField != null)
                        {
                            keyField.Key = "true";
                        }
                    }

                    return;
                }
                case "trend":
                case "spc":
                case "accums":
                {
                    var keyFields = new[] { "name", "cluster" };
                    foreach (var keyFieldName in keyFields)
                    {
                        var keyField = Fields.FirstOrDefault(f => f.Name.Equals(keyFieldName, StringComparison.InvariantCultureIgnoreCase));
                        if (keyField != null)
                        {
                            keyField.Key = "true";
                        }
                    }

                    return;
                }
                case "anaalm":
                case "digalm":
                case "advalm":
                case "argdig":
                case "hresalm":
                case "tsana":
                case "tsdig":
                {
                    var keyFields = new[] { "tag", "cluster" };
                    foreach (var keyFieldName in keyFields)
                    {
                        var keyField = Fields.FirstOrDefault(f => f.Name.Equals(keyFieldName, StringComparison.InvariantCultureIgnoreCase));
                        if (keyField != null)
                        {
                            keyField.Key = "true";
                        }
                    }

                    return;
                }
                case "eqstate":
                {
                    var keyFields = new[] { "name", "equipment", "cluster" };
                    foreach (var keyFieldName in keyFields)
                    {
                        var keyField = Fields.FirstOrDefault(f => f.Name.Equals(keyFieldName, StringComparison.InvariantCultureIgnoreCase));
                        if (keyField != null)
                        {
                            keyField.Key = "true";
                        }
                    }

                    return;
                }

            }
        }

        /// <summary>
        /// The element is removed from the list so its own name does not count as a clash.
        /// Candidate names are compared case-insensitively against every other element and state of
        /// the type.
        /// </summary>
        public static string GetUniqueElementName(Element element, EquipmentType type)
        {
            var AllElements = type.AllElementsAndStates;
            AllElements.Remove(element);

            return StringExtensions.MakeUnique(
                element.Name,
                "{0}_{1}",
                n => AllElements.Any(el => el.Name.Equals(n, StringComparison.InvariantCultureIgnoreCase)));
        }

        /// <summary>
        /// Keeps the first Width-4 characters of a 36-character GUID string, leaving room for "_"
        /// and a three-digit number from "{1:D3}". For a width of 12 that gives 8 characters, and a
        /// suffixed result still fits. Width must be between 4 and 40, or Substring throws.
        /// </summary>
        public static string GetUniqueTaggenlink(TorlerenProject proj, TorlerenForm.Field taggenlinkdbf)
        {
            var guid = Guid.NewGuid();
            var newName = guid.ToString().Substring(0, taggenlinkdbf.Width - 4);
            // Without a project or its types, the GUID prefix is returned with no uniqueness
            // check.
            if (proj != null && proj.EquipmentTypes != null)
            {
                // Uniqueness is checked against the values of TAGGENLINK fields across every
                // element and state of every equipment type in the project.
                newName = StringExtensions.MakeUnique(
                    newName,
                    "{0}_{1:D3}",
                    n => proj.EquipmentTypes.SelectMany(t => t.AllElementsAndStates).SelectMany(e => e.Fields).Where(f => f.DbfField == taggenlinkdbf)
                        .Any(el => el.Value.Equals(n, StringComparison.InvariantCultureIgnoreCase)));

            }

            return newName;
        }

        /// <summary>
        /// Uses the Forms indexer rather than TryGetValue, so the form must be known. Only fields
        /// flagged IsNormal are added, and fields already present are not checked, so calling this
        /// twice duplicates them.
        /// </summary>
        public void AddDefaultFields()
        {
            var allDbfFields = DbfDefinitions.Forms[DbfName].Fields;

            var allowedFields = allDbfFields.Where(f => f.IsNormal);

            Fields.AddRange(allowedFields.Select(f =>
            {
                var field = new Field { Element = this, DbfField = f };

                // A mapped default is applied only where the new field has no value.
                if (string.IsNullOrEmpty(field.Value) &&
                    DefaultFieldValueMapping.ContainsKey(f.Name))
                {
                    field.Value = DefaultFieldValueMapping[f.Name];
                }
                return field;
            }));
        }

        public void AddEquipField()
        {
            var allDbfFields = DbfDefinitions.Forms[DbfName].Fields;

            // First throws if the form has neither an EQUIP nor an EQUIPMENT column.
            var equipField = allDbfFields.First(f => f.Name.Equals("EQUIP", StringComparison.InvariantCultureIgnoreCase) ||
                                                                         f.Name.Equals("EQUIPMENT", StringComparison.InvariantCultureIgnoreCase));
            // Adds the field only when no field is bound to that column yet, so repeated calls add
            // nothing.
            if (!Fields.Any(f => f.DbfField == equipField))
            {
                Fields.Add(new Field
                {
                    Element = this,
                    DbfField = equipField,
                    Value = DefaultFieldValueMapping[equipField.Name]
                });
            }
        }

        /// <summary>
        /// Unlike AddDefaultFields, this takes every column from GetAllFields, not just normal
        /// ones. Fields that get a mapped default are also flagged Load="true".
        /// </summary>
        public void AddAllFields()
        {
            // Adding the Torleren formpath fields as default
            var allDbfFields = DbfDefinitions.GetAllFields(DbfName);

            Fields.AddRange(allDbfFields.Select(f =>
            {
                var field = new Field { Element = this, DbfField = f };

                if (string.IsNullOrEmpty(field.Value) &&
                    DefaultFieldValueMapping.ContainsKey(f.Name))
                {
                    field.Value = DefaultFieldValueMapping[f.Name];
                    field.Load = "true";
                }


                return field;
            }));

        }
        
        /// <summary>
        /// Copies Name, DbfField, Value and Load into new Field objects owned by the new element.
        /// Key flags and Calculators are not copied. Clearing the TAGGENLINK field lets the next
        /// ToXml generate a fresh identifier instead of reusing this element's.
        /// </summary>
        public Element DuplicateAndMove(Item newItem, string newName, bool clearTagGenLinkField)
        {
            var element = new Element
            {
                Name = newName,
                DbfName = DbfName,
                Filter = Filter,
                Item = newItem,
            };

            element.Fields.AddRange(Fields.Select(f => new Field
            {
                Name = f.Name,
                DbfField = f.DbfField,
                Value = f.Value,
                Element = element,
                Load = f.Load
            }));

            if (clearTagGenLinkField)
            {
                element.ClearTaggenLinkField();
            }

            return element;
        }

        /// <summary>
        /// Rewrites the filter and every field value with the given function; calculators and the
        /// item are untouched.
        /// </summary>
        internal void Upgrade(Func<string, string> upgradePR)
        {
            Filter = upgradePR(Filter);
            Fields.ForEach(f => f.Value = upgradePR(f.Value));
        }

        /// <summary>
        /// SingleOrDefault throws on more than one TAGGENLINK field; with none, Remove(null) finds
        /// nothing and Fields is unchanged. For an unknown form, nothing is done and nothing is
        /// logged.
        /// </summary>
        public void ClearTaggenLinkField()
        {
            TorlerenForm formPath;
            DbfDefinitions.Forms.TryGetValue(DbfName, out formPath);
            if (formPath != null)
            {
                var dbfFields = formPath.Fields;

                var taggenlinkDbf = dbfFields.FirstOrDefault(f => f.Name.Equals("TAGGENLINK", StringComparison.InvariantCultureIgnoreCase));
                if (taggenlinkDbf != null)
                {
                    // TAGGENLINK
                    var field = Fields.SingleOrDefault(@field => @field.DbfField == taggenlinkDbf);
                    Fields.Remove(field);
                }
                else
                {
                    Log.Error("Could not find Taggenlink field. Potentially missing from torleren.frm");
                }
            }
        }

        /// <summary>
        /// Returns the filter first, then each field value in field order. Calculator expressions
        /// are not included, and values may be null or empty.
        /// </summary>
        public IEnumerable<string> GetInputReferencingExpressions()
        {
            var expressions = new List<string>();
            expressions.Add(Filter);
            expressions.AddRange(Fields.Select(field => field.Value));
            return expressions;
        }
    }
}
