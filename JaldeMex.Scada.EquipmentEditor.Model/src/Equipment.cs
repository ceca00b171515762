/*
 * Represents one equipment record of a project. It is built from an equipment type, filled from a
 * DBF field dictionary, and written back or deleted as lists of commands run through
 * Project.DbfOperations against equip.dbf, eqref.dbf, eqparam.dbf, eqstate.dbf and eqconfig.dbf.
 * Parameter values live either flattened into the single "param" field, joined with the separators
 * of each group's source expression, or as separate eqconfig rows when the type has
 * ParameterTableEnabled. SavedName and SavedCluster key the stored record until a successful Save
 * moves them to the current name. _parameterRows caches this equipment's eqconfig rows, and
 * _undefinedParameters carries unknown parsed values forward so later saves can write them out
 * again.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Microsoft.Win32;
using NLog;
using JaldeMex.Scada.EquipmentEditor.Model.Dbf;
using JaldeMex.Scada.EquipmentEditor.Model.Expressions;
using JaldeMex.Scada.EquipmentEditor.Model.Util;

namespace JaldeMex.Scada.EquipmentEditor.Model
{
    /// <summary>
    /// A node in the equipment tree: Parent and Children give the hierarchy, and FullName is
    /// derived from that chain. The type's instance count is raised when an instance is constructed
    /// with a type and lowered in Delete.
    /// </summary>
    public class Equipment
    {
        /// <summary>
        /// New equipment passes true, so every parameter value starts as null. Loading from the
        /// database goes through the private constructor with false, which starts values as empty
        /// strings instead.
        /// </summary>
        public Equipment(EquipmentType equipmentType, TorlerenProject project) : this(equipmentType, project, true)
        {
        }

        /// <summary>
        /// With a null type no project is needed, and both dictionaries start empty. That is also
        /// the only case in which Project stays null.
        /// </summary>
        private Equipment(EquipmentType equipmentType, TorlerenProject project, bool useParameterDefaultValue)
        {
            EquipmentType = equipmentType;
            Children = new List<Equipment>();

            if (equipmentType != null)
            {
                // A typed instance needs a project from the argument or from the type, because
                // BaseFields is derived from the project's default field list.
                if (project == null && equipmentType.Project == null)
                {
                    throw new InvalidOperationException("Unable to create new equipment with equipment type but without project");
                }

                Project = project ?? equipmentType.Project;

                // BaseFields keys are the project's default equipment field names, minus the
                // excluded names (a case-sensitive Except), kept only where the type references
                // them (case-insensitive). Each key maps to an empty string. For example, defaults
                // {cluster, comment, custom1} with referenced {Cluster, Comment} give the keys
                // cluster and comment.
                var referencedFieldNames = equipmentType.ReferencedFields.Where(field => field != null).Select(field => field.Name);
                BaseFields = Project.DefaultEquipmentFields
                    .Except(DbfDefinitions.EquipmentExcludedFieldNames)
                    .Intersect(referencedFieldNames, new DelegateComparer<string>((left, right) => left.Equals(right, StringComparison.InvariantCultureIgnoreCase)))
                    .ToDictionary(n => n, n => string.Empty, StringComparer.InvariantCultureIgnoreCase);

                
                // One list per parameter group in the type, each holding one ParameterValue per
                // parameter, in the order the type defines them.
                Parameters = equipmentType.ParameterGroups.ToDictionary(group => group, group => group.Parameters.Select(parameter => new ParameterValue
                {
                    Parameter = parameter,
                    Value = useParameterDefaultValue ? null : string.Empty
                }).ToList());

                // Paired with DecrementInstanceCount in Delete. Duplicate and FindChild also come
                // through here, so they count as instances too.
                EquipmentType.IncrementInstanceCount();
            }
            else
            {
                // The case-insensitive comparer matches the typed branch, so lookups by "CLUSTER"
                // or "cluster" behave the same either way.
                BaseFields = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);
                Parameters = new Dictionary<ParameterGroup, List<ParameterValue>>();
            }
        }

        public string Name { get; set; }
        public string SavedName { get; set; }
        public string SavedCluster { get; set; }
        /// <summary>
        /// Recursive through Parent. For example, Name "Pump1" under "Line2" under "Area" yields
        /// "Area.Line2.Pump1". This dotted path is what Save writes to the name field and what
        /// GetEquipment splits when loading.
        /// </summary>
        public string FullName => Parent != null ? Parent.FullName + "." + Name : Name;
        /// <summary>
        /// Field name to value, case-insensitive. Only keys created by the constructor are filled
        /// by SetFieldValues, so fields outside that set are not loaded.
        /// </summary>
        public IDictionary<string, string> BaseFields { get; set; }
        /// <summary>
        /// Group to values. FlattenParameters and PrepareSaveParametersToTable read it, and
        /// SplitParams and LoadParametersFromTable write into it.
        /// </summary>
        public IDictionary<ParameterGroup, List<ParameterValue>> Parameters { get; set; }
        public EquipmentType EquipmentType { get; private set; }
        /// <summary>
        /// Returns the type's own list rather than a copy, so changes show up on every instance of
        /// the type.
        /// </summary>
        public List<Genie> Genies => EquipmentType.Genies; // readonly
        public List<Equipment> Children { get; set; }
        public Equipment Parent { get; set; }
        public TorlerenProject Project { get; private set; }

        private static readonly NLog.Logger Log = NLog.LogManager.GetCurrentClassLogger();

        // Static \\
        private static readonly Lazy<DataTable> ParameterTable =
            new Lazy<DataTable>(() =>
            {
                // Schema-only table used as a factory for parameter rows; rows are created from it
                // but never added to it. The column order cluster, equip, group, name, value must
                // match the parameter array built in CreateParameterTableCommand, which copies
                // values by index.
                var dt = new DataTable();
                dt.Columns.Add("cluster");
                dt.Columns.Add("equip");
                dt.Columns.Add("group");
                dt.Columns.Add("name");
                dt.Columns.Add("value");

                return dt;
            });

        /// <summary>
        /// Builds one equipment from a DBF record. The keys type, name, cluster and param must be
        /// present, or the indexer throws. A blank name returns null without creating anything.
        /// </summary>
        public static Equipment GetEquipment(TorlerenProject proj, Dictionary<string, string> fields)
        {
            string typeName = fields["type"].Trim();
            string fullName = fields["name"].Trim();
            string cluster = fields["cluster"].Trim();

            if (string.IsNullOrEmpty(fullName))
            {
                return null;
            }
            
            string paramsField = fields["param"].Trim();
            // Empty segments are dropped, so "Area..Pump1" splits into ["Area", "Pump1"]. The
            // parent path is every element but the last.
            string[] fullNameComponents = fullName.Split(new[] { '.' }, StringSplitOptions.RemoveEmptyEntries);
            // While the project upgrades, the whole dotted string becomes Name. Otherwise
            // "Area.Pump1" gives the Name "Pump1", and FullName rebuilds the path from Parent.
            string name = proj.IsUpgrading ? fullName : fullNameComponents[fullNameComponents.Length - 1];
            
            Equipment parent = proj.FindEquipment(fullNameComponents.Take(fullNameComponents.Length - 1).ToArray());
            // An entry already registered under this exact path acts as a placeholder. Below, its
            // children move to the new instance and the placeholder is removed from its parent or
            // from the project list.
            Equipment placeholder = proj.FindEquipment(fullNameComponents.ToArray());
            
            // The record id is optional. When it is absent, _recordId stays -1, and that value is
            // used as the equip.dbf filter in the private upgrade Save.
            fields.TryGetValue(DbfAccess.ColumnRecordId, out var recordIdStr);

            var equipT = proj.FindType(typeName);
            
            // Passing false starts values as empty strings, so parameters missing from the stored
            // data read as blank rather than null.
            var eq = new Equipment(equipT, proj, false)
            {
                Name = name,
                Parent = parent,
                SavedName = fullName,
                SavedCluster = cluster,
                _recordId = recordIdStr != null ? int.Parse(recordIdStr) : -1
            };
            // Only fields already present as BaseFields keys are taken from the record.
            eq.SetFieldValues(fields);

            // Table-backed types read the eqconfig rows cached by the project. Other types parse
            // the flattened param string.
            if (equipT.ParameterTableEnabled)
            {
                eq.LoadParametersFromTable();
            }
            else
            {
                eq.ParseParamsField(paramsField);
            }

            if (placeholder != null)
            {
                eq.Children.AddRange(placeholder.Children);
                // Re-pointing Parent keeps each adopted child's FullName under the new instance.
                eq.Children.ForEach(c => c.Parent = eq);

                if (parent != null)
                {
                    parent.Children.Remove(placeholder);
                }
                else
                {
                    proj.Equipment.Remove(placeholder);
                }
            }

            // Only a child is linked here; root-level equipment is not added to proj.Equipment by
            // this method.
            if (parent != null)
            {
                parent.Children.Add(eq);
            }

            return eq;
        }

        /// <summary>
        /// Writes this equipment and renames its references in one ExecuteCommands call, then moves
        /// SavedName and SavedCluster to the current values. Container types return before anything
        /// is written.
        /// </summary>
        public void Save()
        {
            // if Container is saved do not save child equipment
            if (EquipmentType.Variant == TypeVariant.Container)
                return;

            var clusterValue = string.Empty;
            
            var paramField = string.Empty;

            // The length check runs before the try block, so ParameterFieldTooLongException
            // reaches the caller unwrapped and no command has been executed. For example, a
            // flattened string of 300 characters against a param width of 254 throws.
            if (!EquipmentType.ParameterTableEnabled)
            {
                paramField = FlattenParameters();
                
                // Limit equip parameters to the max field size
                var paramFieldDef = DbfDefinitions.Forms["equip"].Fields.FirstOrDefault(f => f.Name.Equals("param", StringComparison.InvariantCultureIgnoreCase));
                var max = paramFieldDef.Width;
                if (paramField.Length > max)
                {
                    throw new ParameterFieldTooLongException("Flattened parameter field is too long for dbf.");
                }
            }
            
            // One (name, value, width) entry per known equipment field that the project uses. name
            // takes FullName, type takes the type name unless the variant is NoType, and param
            // takes the flattened string for non-table types. Every other field comes from
            // BaseFields or is empty.
            var equipFields = DbfDefinitions.AllEquipmentFields
                .Where(f => Project.DefaultEquipmentFields.Contains(f.Name, StringComparer.InvariantCultureIgnoreCase))
                .Select(f =>
                {
                    string value = string.Empty;
                    if (f.Name.Equals("name", StringComparison.InvariantCultureIgnoreCase))
                        value = FullName;
                    else if (f.Name.Equals("type", StringComparison.InvariantCultureIgnoreCase))
                        value = EquipmentType.Variant != TypeVariant.NoType ? EquipmentType.Name : string.Empty;
                    else if (f.Name.Equals("param", StringComparison.InvariantCultureIgnoreCase) && !EquipmentType.ParameterTableEnabled)
                        value = paramField;
                    else if (!BaseFields.TryGetValue(f.Name, out value))
                        value = string.Empty;

                    // Captured so SavedCluster can follow the cluster value after a successful
                    // write. It stays empty when the project has no cluster field.
                    if (f.Name.Equals("cluster", StringComparison.InvariantCultureIgnoreCase))
                    {
                        // Store cluster for renaming
                        clusterValue = value;
                    }

                    return new Tuple<string, string, int>(f.Name, value, f.Width);
                }).ToList();

            var equipParams = new List<CommandParameter>();
            var commands = new List<Command>();

            // A blank SavedName means the record has never been stored, so every field is
            // inserted.
            if (string.IsNullOrWhiteSpace(SavedName))
            {
                equipParams.AddRange(equipFields.Select(f => new CommandParameter(f.Item1, f.Item2, f.Item3)));
                commands.Add(new Command(CommandType.Insert, "equip.dbf", equipParams.ToArray(), null));
            }
            else
            {
                // For an update, taggenlink is not written. Single throws if that field is absent
                // or appears twice.
                equipFields.Remove(
                    equipFields.Single(f => f.Item1.Equals("taggenlink", StringComparison.InvariantCultureIgnoreCase)));

                equipParams.AddRange(equipFields.Select(f => new CommandParameter(f.Item1, f.Item2, f.Item3)));

                // The stored record is located by its old name and cluster, so a rename or a
                // cluster change still finds the row to update.
                var filterParams = new[] { 
                    new CommandParameter("name", SavedName, DbfDefinitions.EquipNameSize), 
                    new CommandParameter("cluster", SavedCluster, DbfDefinitions.EqconfigClusterSize) 
                };
                commands.Add(new Command(CommandType.Update, "equip.dbf",
                    equipParams.ToArray(),
                    filterParams));
            }

            // update everything that references equipment
            commands.Add(new Command(CommandType.Update, "eqref.dbf",
                new[] { new CommandParameter("equip", FullName, DbfDefinitions.EquipNameSize) },
                new[] { new CommandParameter("equip", SavedName, DbfDefinitions.EquipNameSize) }));

            commands.Add(new Command(CommandType.Update, "eqref.dbf",
                new[] { new CommandParameter("refequip", FullName, DbfDefinitions.EquipNameSize) },
                new[] { new CommandParameter("refequip", SavedName, DbfDefinitions.EquipNameSize) }));

            // update everything that references equipment
            commands.Add(new Command(CommandType.Update, "eqparam.dbf",
                new[] { new CommandParameter("equip", FullName, DbfDefinitions.EquipNameSize) },
                new[] { new CommandParameter("equip", SavedName, DbfDefinitions.EquipNameSize) }));
            
            commands.Add(new Command(CommandType.Update, "eqstate.dbf",
                new[] { new CommandParameter("equipment", FullName, DbfDefinitions.EquipNameSize) },
                new[] { new CommandParameter("equipment", SavedName, DbfDefinitions.EquipNameSize) }));

            try
            {
                // eqconfig commands are appended to the same list, so they run in the same
                // ExecuteCommands call as the equip write.
                List<DataRow> updatedParameterRows = null;
                if (EquipmentType.ParameterTableEnabled)
                {
                    updatedParameterRows = PrepareSaveParametersToTable(commands);
                }

                Project.DbfOperations.ExecuteCommands(Project.ProjectPath, commands);

                if (updatedParameterRows != null)
                {
                    // The cached rows and the project's copy are replaced only after the commands
                    // succeed, so a failed save leaves the previous rows as the baseline for the
                    // next attempt.
                    _parameterRows = updatedParameterRows;
                    Project.SetParameterRowsForEquipment(this, updatedParameterRows);
                }

                Project.DebouncedSetDirty();
            }
            catch (Exception e)
            {
                // Every failure is wrapped with the original as InnerException. SavedName is still
                // unchanged at that point, so a retry targets the old record again.
                throw new SaveFailedException(
                    "Saving equipment failed. This is usually an indication that file has been opened by other application or one of your fields is too long. See InnerException for details.",
                    e);
            }

            // From here on FullName is the key for updates, deletes and reference renames.
            SavedName = FullName;
            SavedCluster = clusterValue;
        }

        /// <summary>
        /// Appends an insert or update for every non-blank value and for every undefined parameter,
        /// then a delete for each cached row that none of them covers. Returns the rows that will
        /// make up the new cache. For example, cached (""/speed) and (alarm/hi) with only speed set
        /// give one update and one delete.
        /// </summary>
        private List<DataRow> PrepareSaveParametersToTable(List<Command> commands)
        {
            List<DataRow> newParameterRows = new List<DataRow>();
            foreach (var group in Parameters)
            {
                foreach (var value in group.Value)
                {
                    if (!string.IsNullOrWhiteSpace(value.Value))
                    {
                        // Top-level parameters are stored with an empty group, matching what
                        // LoadParametersFromTable expects.
                        var groupName = value.Parameter.Group.IsTopLevel ? string.Empty : value.Parameter.Group.Name;
                        commands.Add(CreateParameterTableCommand(groupName, value.Parameter.Name, value.Value, newParameterRows));
                    }
                }
            }

            foreach (var (groupName, parameterName, value) in _undefinedParameters)
            {
                // heuristic: param_list is the top-level group 
                var storedGroupName = groupName == "param_list" ? string.Empty : groupName;
                commands.Add(CreateParameterTableCommand(storedGroupName, parameterName, value, newParameterRows));
            }
            
            foreach (var row in _parameterRows)
            {
                // Rows are compared by group and name only, case-insensitively. A row whose value
                // changed is therefore kept and updated, not deleted.
                var any = newParameterRows.Any(r => r.Field<string>("group").Equals(row.Field<string>("group"), StringComparison.CurrentCultureIgnoreCase) && r.Field<string>("name").Equals(row.Field<string>("name"), StringComparison.CurrentCultureIgnoreCase));
                if (!any)
                {
                    var filterParams = new[] { 
                        new CommandParameter("cluster", row.Field<string>("cluster"), DbfDefinitions.EqconfigClusterSize), 
                        new CommandParameter("equip", row.Field<string>("equip"), DbfDefinitions.EqconfigEquipSize), 
                        new CommandParameter("group", row.Field<string>("group"), DbfDefinitions.EqconfigGroupSize), 
                        new CommandParameter("name", row.Field<string>("name"), DbfDefinitions.EqconfigNameSize), 
                    };
                    // Remove row
                    commands.Add(new Command(CommandType.Delete, "eqconfig.dbf",null, filterParams));
                }
            }
            
            return newParameterRows;
        }

        /// <summary>
        /// Builds an insert, or an update when a cached row has the same group and name. It also
        /// records the resulting row in newParameterRows. BaseFields must contain "cluster", or the
        /// lookup throws.
        /// </summary>
        private Command CreateParameterTableCommand(string group, string parameter, string value, List<DataRow> newParameterRows)
        {
            Command command;
            var parameters = new[] { 
                new CommandParameter("cluster", BaseFields["cluster"], DbfDefinitions.EqconfigClusterSize), 
                new CommandParameter("equip", FullName, DbfDefinitions.EqconfigEquipSize), 
                new CommandParameter("group", group, DbfDefinitions.EqconfigGroupSize), 
                new CommandParameter("name", parameter, DbfDefinitions.EqconfigNameSize), 
                new CommandParameter("value", value, DbfDefinitions.EqconfigValueSize), 
                
            };
            
            // The update filter uses the cached row's own cluster and equip values. After a
            // rename, the old row is found and rewritten with the new FullName.
            var parameterRow = _parameterRows.FirstOrDefault(r => r.Field<string>("group").Equals(group, StringComparison.CurrentCultureIgnoreCase) && r.Field<string>("name").Equals(parameter, StringComparison.CurrentCultureIgnoreCase));
            if (parameterRow == null)
            {
                // New Row
                command = new Command(CommandType.Insert, "eqconfig.dbf", parameters, null);
            }
            else
            {
                // Update Row
                var filterParams = new[] { 
                    new CommandParameter("cluster", parameterRow.Field<string>("cluster"), DbfDefinitions.EqconfigClusterSize), 
                    new CommandParameter("equip", parameterRow.Field<string>("equip"), DbfDefinitions.EqconfigEquipSize), 
                    new CommandParameter("group", parameterRow.Field<string>("group"), DbfDefinitions.EqconfigGroupSize), 
                    new CommandParameter("name", parameterRow.Field<string>("name"), DbfDefinitions.EqconfigNameSize), 
                };
                command = new Command(CommandType.Update, "eqconfig.dbf", parameters, filterParams);
            }
            
            // The row is never added to the table. Values are copied by position, so parameters[i]
            // must line up with the table's column i.
            var row = ParameterTable.Value.NewRow();
            newParameterRows.Add(row);

            for (int i = 0; i < parameters.Length; i++)
            {
                row[i] = parameters[i].Value;
            }

            return command;
        }

        /// <summary>
        /// Children are deleted first, depth first. Then every table row keyed by SavedName is
        /// removed. The instance is not removed from Children or from the project list here.
        /// </summary>
        public void Delete()
        {
            // Delete all children first
            foreach (var child in Children)
            {
                child.Delete();
            }

            // Unsaved equipment has nothing stored, so only the instance count is adjusted.
            if (!string.IsNullOrWhiteSpace(SavedName))  // Handle if user hasn't saved yet.
            {
                var commands = new List<Command>();
                commands.Add(new Command(CommandType.Delete, "equip.dbf", null,
                    new[] { new CommandParameter("name", SavedName, DbfDefinitions.EquipNameSize) }));

                commands.Add(new Command(CommandType.Delete, "eqref.dbf", null,
                    new[] { new CommandParameter("equip", SavedName, DbfDefinitions.EquipNameSize) }));
                commands.Add(new Command(CommandType.Delete, "eqref.dbf", null,
                    new[] { new CommandParameter("refequip", SavedName, DbfDefinitions.EquipNameSize) }));

                commands.Add(new Command(CommandType.Delete, "eqparam.dbf", null,
                    new[] { new CommandParameter("equip", SavedName, DbfDefinitions.EquipNameSize) }));
                commands.Add(new Command(CommandType.Delete, "eqstate.dbf", null,
                    new[] { new CommandParameter("equipment", SavedName, DbfDefinitions.EquipNameSize) }));

                if (EquipmentType.ParameterTableEnabled)
                {
                    // eqconfig rows are deleted only for table-backed types; with a flattened
                    // param field the parameters go away with the equip row.
                    commands.Add(new Command(CommandType.Delete, "eqconfig.dbf", null,
                        new[] { new CommandParameter("equip", SavedName, DbfDefinitions.EquipNameSize) }));
                }

                try
                {
                    Project.DbfOperations.ExecuteCommands(Project.ProjectPath, commands);
                    // The project's cached parameter rows are dropped only after the deletes
                    // succeed.
                    Project.RemoveParameterRowsForEquipment(this);

                    Project.DebouncedSetDirty();
                }
                catch (Exception e)
                {
                    throw new SaveFailedException(
                        "Deleting equipment failed. This is usually an indication that file has been opened by other application or one of your fields is too long. See InnerException for details.",
                        e);
                }
            }

            // Runs whether or not anything was stored, balancing the increment in the constructor.
            EquipmentType.DecrementInstanceCount();
        }

        public void ResetParametersToDefault()
        {
            // Applies ResetToDefault to every value in every group, including groups added through
            // AddParameterGroup.
            foreach (var parameterGroup in Parameters.Values)
            {
                parameterGroup.ForEach(p => p.ResetToDefault());
            }
        }

        public void ParseParamsField(string paramsField)
        {
            // The type's first group is taken as the top-level param_list group. SplitParams
            // descends into sub-groups from there.
            var paramGroup = EquipmentType.ParameterGroups[0];
            if (paramGroup != null)
            {
                SplitParams(paramsField.Trim(), paramGroup);
            }
            else
            {
                throw new Exception("Missing param_list group!");
            }
        }
        
        public void LoadParametersFromTable()
        {
            // Also refreshes _parameterRows, which later saves use as the baseline for updates and
            // deletes.
            _parameterRows = Project.GetParameterRowsForEquipment(this);
            
            foreach (var group in Parameters)
            {
                foreach (var pv in group.Value)
                {
                    // Top-level parameters match rows with a blank group; others match the group
                    // name. Both group and name compare case-insensitively. The first match wins.
                    var parameterRow = _parameterRows.FirstOrDefault(r => (pv.Parameter.Group.IsTopLevel ? string.IsNullOrWhiteSpace(r.Field<string>("group")) : r.Field<string>("group").Equals(pv.Parameter.Group.Name, StringComparison.CurrentCultureIgnoreCase)) && r.Field<string>("name").Equals(pv.Parameter.Name, StringComparison.CurrentCultureIgnoreCase));
                    // A missing row or a null value both become an empty string, so no value is
                    // left null after loading.
                    pv.Value = (parameterRow != null ? parameterRow.Field<string>("value") : null) ?? string.Empty;
                    
                }
            }
        }

        /// <summary>
        /// Walks or builds a path below this node. pathElements must not be empty. A missing
        /// segment is created as container-type equipment. For example, ["A", "B"] finds or creates
        /// A here, then B under A. Name comparison is case-sensitive.
        /// </summary>
        public Equipment FindChild(string[] pathElements)
        {
            // This is only used for importing from the clipboard
            var name = pathElements.First();
            var child = Children.FirstOrDefault(e => e.Name == name);
            if (child == null)
            {
                child = new Equipment(Project.ContainerEquipmentType, Project) { Name = name, Parent = this }; // Type container
                Children.Add(child);
            }

            if (pathElements.Length > 1)
            {
                child = child.FindChild(pathElements.Skip(1).ToArray());
            }

            return child;
        }

        public Equipment Duplicate(string newName, Equipment parentEquipment)
        {
            // Parameter values are cloned and base fields copied into a new case-insensitive
            // dictionary, so edits to the copy do not reach the original. Children are not copied.
            // SavedName stays unset, so the first Save inserts.
            var duplicate = new Equipment(EquipmentType, Project)
            {
                Name = newName,
                Parent = parentEquipment,
                Parameters = Parameters.ToDictionary(parameter => parameter.Key, parameter => new List<ParameterValue>(parameter.Value.Select(value => value.Clone()))),
                BaseFields = new Dictionary<string, string>(BaseFields, StringComparer.InvariantCultureIgnoreCase)
            };
            
            if (parentEquipment != null)
            {
                parentEquipment.Children.Add(duplicate);
            }
            else
            {
                // With no parent the copy becomes a root entry in the project's list.
                Project.Equipment.Add(duplicate); // add to project's equipment list...
            }


            return duplicate;
        }
        
        /// <summary>
        /// Get-or-create: returns the existing list, or registers an empty list for the group and
        /// returns that list.
        /// </summary>
        public List<ParameterValue> AddParameterGroup(ParameterGroup parameterGroup)
        {
            if (parameterGroup == null)
            {
                throw new ArgumentNullException(nameof(parameterGroup));
            }

            Parameters.TryGetValue(parameterGroup, out var parameterValues);

            if (parameterValues == null)
            {
                parameterValues = new List<ParameterValue>();
                Parameters[parameterGroup] = parameterValues;
            }
            
            return parameterValues;
        }

        /// <summary>
        /// Get-or-create for one parameter, compared by reference. A new value starts as null.
        /// SingleOrDefault throws if the group already holds two values for the same parameter.
        /// </summary>
        public ParameterValue AddParameter(Parameter parameter)
        {
            if (parameter == null)
            {
                throw new ArgumentNullException(nameof(parameter));
            }

            // The parameter group
            var parameterValues = AddParameterGroup(parameter.Group);
            
            // the Parameter
            var parameterValue = parameterValues.SingleOrDefault(pv => pv.Parameter == parameter);
            if (parameterValue == null)
            {
                parameterValue = new ParameterValue { Parameter = parameter, Value = null };
                parameterValues.Add(parameterValue);
            }

            return parameterValue;
        }

        /// <summary>
        /// Removes the value if present. A non-top-level group whose list becomes empty is also
        /// removed, while an empty top-level group stays in the dictionary.
        /// </summary>
        public void RemoveParameter(Parameter parameter)
        {
            if (parameter == null)
            {
                throw new ArgumentNullException(nameof(parameter));
            }

            Parameters.TryGetValue(parameter.Group, out var parameterValues);

            if (parameterValues != null)
            {
                var parameterValue = parameterValues.SingleOrDefault(pv => pv.Parameter == parameter);
                if (parameterValue != null)
                {
                    parameterValues.Remove(parameterValue);
                }

                if (!parameterValues.Any() && !parameter.Group.IsTopLevel)
                {
                    Parameters.Remove(parameter.Group);
                }
            }
        }
        
        public ParameterValue GetParameterValue(Parameter parameter)
        {
            // Returns null when the group is absent or holds no value for this parameter.
            Parameters.TryGetValue(parameter.Group, out var parameterValues);

            if (parameterValues != null)
            {
                return parameterValues.SingleOrDefault(pv => pv.Parameter == parameter);
            }

            return null;
        }

        /// <summary>
        /// Re-reads the stored fields and rebuilds every parameter value as an empty string before
        /// loading from eqconfig or from the param field. A null field set is only logged, and the
        /// instance is left unchanged.
        /// </summary>
        public void Reload()
        {
            var fields = Project.GetFieldsForEquipment(this);            

            if (fields != null)
            {
                SetFieldValues(fields);

                if (EquipmentType != null)
                {
                    // Initialize parameter values to default
                    Parameters = EquipmentType.ParameterGroups.ToDictionary(group => group, group => group.Parameters.Select(parameter => new ParameterValue
                    {
                        Parameter = parameter,
                        Value = string.Empty
                    }).ToList());

                    // If the type is not table-backed and there is no param field, the parameters
                    // stay as the empty strings set just above.
                    if (EquipmentType.ParameterTableEnabled)
                    {
                        // Parse into the right sections
                        LoadParametersFromTable();
                        return;
                    }
                    else if (fields.ContainsKey("param"))
                    {
                        string paramsField = fields["param"].Trim();
                        
                        // Parse into the right sections
                        ParseParamsField(paramsField);
                        return;
                    }
                }
            }
            else
            {
                Log.Error("Reload Equipment error. Fields are null");
            }
        }

        /// <summary>
        /// True only when the type has genies and the graphics builder reports a non-zero active
        /// page window handle. Any exception from the builder is logged and yields false.
        /// </summary>
        public bool CanInsertGenie()
        {
            bool insertOK = false;
            if (EquipmentType.Genies.Any())
            {
                try
                {
                    GraphicsBuilder.IGraphicsBuilder2 gb2 = new GraphicsBuilder.GraphicsBuilder();
                    var activeWindow = gb2.PageActiveWindowHandle();
                    insertOK = activeWindow != 0;
                }
                catch (System.Exception ex)
                {
                    Log.Error(ex.Message);
                }
            }

            return insertOK;
        }

        /// <summary>
        /// Places the type's first genie on the active page and then sets its properties. A
        /// placement failure propagates to the caller. Property failures are only logged, which can
        /// leave a placed genie partly configured.
        /// </summary>
        public void InsertGenie()
        {
            if (!CanInsertGenie())
                return;

            Genie first = EquipmentType.Genies.FirstOrDefault();
            if (first != null)
            {
                GraphicsBuilder.IGraphicsBuilder2 gb2 = new GraphicsBuilder.GraphicsBuilder();
                try
                {
                    gb2.LibraryObjectPlace(first.Project, first.Library, first.Name, 1, true);
                }
                catch (Exception)
                {


                    throw;
                }


                try
                {
                    foreach (var param in first.GenieProperties)
                    {
                        // A property named equip or equipment (any case) receives this equipment's
                        // FullName. Every other property receives the value defined on the genie.
                        if (param.Name.Equals("equip", StringComparison.InvariantCultureIgnoreCase)
                            || param.Name.Equals("equipment", StringComparison.InvariantCultureIgnoreCase))
                        {
                            gb2.LibraryObjectPutProperty(param.Name, FullName);
                        }
                        else
                        {
                            gb2.LibraryObjectPutProperty(param.Name, param.Value);
                        }
                    }

                }
                catch (System.Exception ex)
                {
                    Log.Error(ex.Message);
                }
            }
        }


        /// <summary>
        /// Migrates one equipment from the flattened param field to eqconfig rows, using the
        /// caller's open access objects. Returns 1 when the type is upgrading and 0 otherwise, so
        /// callers can sum the results.
        /// </summary>
        internal int Upgrade(IDisposableAccess equipAccess, IDisposableAccess eqconfigAccess)
        {
            int commitCount = 0;
            // Only save equipment with a parameter value
            if (EquipmentType.IsUpgrading)
            {
                // use our helper function to read the parameter table into _parameterRows
                _parameterRows = Project.GetParameterRowsForEquipment(this);
                
                Save(equipAccess, eqconfigAccess);
                
                commitCount++;
                Log.Info($"Equipment '{FullName}' - The column 'Param' value has been migrated to Configuration Parameters table");
            }
            
            return commitCount;
        }

        /// <summary>
        /// Save the Param field  (Equipment Name is a string, that may refer to a UDC, when upgrading and UDC's are being processed)
        /// </summary>
        private void Save(IDisposableAccess equipAccess, IDisposableAccess eqconfigAccess)
        {
            try
            {
                // Clear the Param Field
                var equipParams = new[] { new CommandParameter("param", string.Empty, 0) };
                // This filter uses the record id captured by GetEquipment rather than name and
                // cluster.
                var filterRecordId = new[] { new CommandParameter(_recordId) };
                var cmdEquip = new Command(CommandType.Update, "equip.dbf", equipParams, filterRecordId);
                
                Project.DbfOperations.ExecuteCommand(equipAccess, cmdEquip);
            }
            catch (Exception e)
            {
                throw new SaveFailedException("Saving equipment failed. This is usually an indication that file has been opened by other application or one of your fields is too long. See InnerException for details.",e);
            }

          
            try
            {
                // Collect the parameter values into a list of tuples
                List<(string, string, string)> parameterValues = new List<(string, string, string)>();
                foreach (var group in Parameters)
                {
                    foreach (var value in group.Value)
                    {
                        if (!string.IsNullOrWhiteSpace(value.Value))
                        {
                            var groupName = value.Parameter.Group.IsTopLevel ? string.Empty : value.Parameter.Group.Name;
                            parameterValues.Add((groupName, value.Parameter.Name, value.Value));
                        }
                    }
                }

                foreach (var (groupName, parameterName, value) in _undefinedParameters)
                {
                    // heuristic: param_list is the top-level group 
                    var storedGroupName = groupName == "param_list" ? string.Empty : groupName;
                    parameterValues.Add((storedGroupName, parameterName, value));
                }        
                
                var commands = new List<Command>();
                foreach (var (group, parameter, value) in parameterValues)
                {
                    var parameters = new[] { 
                        new CommandParameter("cluster", BaseFields["cluster"], DbfDefinitions.EqconfigClusterSize), 
                        new CommandParameter("equip", FullName, DbfDefinitions.EqconfigEquipSize), 
                        new CommandParameter("group", group, DbfDefinitions.EqconfigGroupSize), 
                        new CommandParameter("name", parameter, DbfDefinitions.EqconfigNameSize), 
                        new CommandParameter("value", value, DbfDefinitions.EqconfigValueSize), 
                
                    };
                    
                    // Existing rows are matched by group and name, case-insensitively, and updated
                    // through their record id. int.Parse throws if that column is missing or not
                    // numeric.
                    var parameterRow = _parameterRows.FirstOrDefault(r => r.Field<string>("group").Equals(group, StringComparison.CurrentCultureIgnoreCase) && r.Field<string>("name").Equals(parameter, StringComparison.CurrentCultureIgnoreCase));
                    if (parameterRow == null)
                    {
                        // New Row
                        commands.Add(new Command(CommandType.Insert, "eqconfig.dbf", parameters, null));
                    }
                    else
                    {
                        // Update Row
                        var id = int.Parse(parameterRow.Field<string>(DbfAccess.ColumnRecordId));
                        var filterRecordId = new[] { new CommandParameter(id) };
                        commands.Add(new Command(CommandType.Update, "eqconfig.dbf", parameters, filterRecordId));
                    }
                }
                
                // Any cached row whose group and name are no longer among the collected values is
                // deleted by record id.
                foreach (var row in _parameterRows)
                {
                    var any = parameterValues.Any(p => p.Item1.Equals(row.Field<string>("group"), StringComparison.CurrentCultureIgnoreCase) && p.Item2.Equals(row.Field<string>("name"), StringComparison.CurrentCultureIgnoreCase));
                    if (!any)
                    {
                        var id = int.Parse(row.Field<string>(DbfAccess.ColumnRecordId));
                        var filterRecordId = new[] { new CommandParameter(id) };
                        
                        // Remove row
                        commands.Add(new Command(CommandType.Delete, "eqconfig.dbf", null, filterRecordId));
                    }
                }
                
                
                Project.DbfOperations.ExecuteCommands(eqconfigAccess, commands);
            }
            catch (Exception e)
            {
                throw new SaveFailedException("Saving equipment parameters failed. This is usually an indication that file has been opened by other application or one of your fields is too long. See InnerException for details.", e);
            }
        }

        /// <summary>
        /// Serializes the parameters for the param field. Top-level values are joined with the top
        /// group's ParamSeparator. Each sub-group is joined with its own separator and prefixed by
        /// its name and the top-level ValueSeparator. For example, with ';' and '=' at top level
        /// and ',' in group alarm, the flattened values "speed=5", "hi=90" and "lo=10" give
        /// "speed=5;alarm=hi=90,lo=10".
        /// </summary>
        private string FlattenParameters()
        {
            ParameterGroup topGroup = null;
            var otherGroups = new Dictionary<ParameterGroup, string>();
            foreach (var parameterPair in Parameters)
            {
                var grp = parameterPair.Key;
                var values = parameterPair.Value;
                // Groups that are not part of the type are skipped, so values for them are not
                // written.
                var group = this.EquipmentType.ParameterGroups.FirstOrDefault(g => g == grp);
                if (group != null)
                {
                    if (group.IsTopLevel)
                    {
                        topGroup = group;
                    }
                    else
                    {
                        var sf = group.SourceExpression;
                        var paramValues = values.Where(v => !string.IsNullOrWhiteSpace(v.Value)).Select(v => v.Flatten());
                        var chunk = string.Join($"{sf.ParamSeparator}", paramValues);
                        otherGroups[group] = chunk;
                    }
                }
            }

            var paramsSourceExpression = topGroup.SourceExpression;
            var topLevelValues = Parameters[topGroup].Where(v => !string.IsNullOrWhiteSpace(v.Value));

            var topLevelParams = topLevelValues.Select(v => v.Flatten());
            
            // Sub-groups whose values are all blank are left out entirely rather than written as
            // an empty "name=" entry.
            var groupsList = otherGroups.Where(v => !string.IsNullOrWhiteSpace(v.Value)).Select(g => $"{g.Key.Name}{paramsSourceExpression.ValueSeparator}{g.Value}");

            var result = string.Join($"{paramsSourceExpression.ParamSeparator}", topLevelParams.Concat(groupsList));
          
            return result;
        }

        /// <summary>
        /// Reverses FlattenParameters. The source is split on ParamSeparator, and each chunk is
        /// split once on ValueSeparator, so the value may itself contain that separator. With
        /// "speed=5;alarm=hi=90,lo=10", the chunk "alarm" names a sub-group, its value
        /// "hi=90,lo=10" matches a known parameter, and it is parsed recursively.
        /// </summary>
        private void SplitParams(string source, ParameterGroup group)
        {
            var splitFormat = group.SourceExpression;
            char nameValueDelimiter = splitFormat.ParamSeparator;
            char valueValueDelimiter = splitFormat.ValueSeparator;
            
            var nameValueChunks = source.Split(new[] { nameValueDelimiter }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var nameValueChunk in nameValueChunks)
            {
                var nameValue = nameValueChunk.Split(new[] { valueValueDelimiter }, 2, StringSplitOptions.RemoveEmptyEntries);
                // Empty parts are dropped, so a chunk like "speed=" yields one part and is logged
                // as unsplit, not stored.
                if (nameValue.Length == 2)
                {
                    if (group.IsTopLevel)
                    {
                        var subGroup = EquipmentType.ParameterGroups.FirstOrDefault(g => g.Name.Equals(nameValue[0], StringComparison.InvariantCultureIgnoreCase));
                        // A top-level chunk is treated as a sub-group only when at least one of
                        // its entries names a parameter of that group. Otherwise it falls through
                        // and is looked up as an ordinary parameter.
                        if (subGroup != null && MatchGroupParams(nameValue[1], subGroup))
                        {
                            SplitParams(nameValue[1], subGroup);
                            continue;
                        }
                    }
                    
                    var parameter = Parameters[group].FirstOrDefault(p => p.Parameter.Name.Equals(nameValue[0], StringComparison.InvariantCultureIgnoreCase));
                    if (parameter != null)
                    {
                        parameter.Value = nameValue[1];
                    }
                    else
                    {
                        Log.Warn("Params list for equipment {0} includes non-existant parameter: {1}[{2}], value {3}. This value will be lost on save!", Name, group.Name, nameValue[0], nameValue[1]);
                        // Unknown entries are kept in _undefinedParameters only when group, name
                        // and value are all non-blank. The save methods write them back to
                        // eqconfig, but FlattenParameters does not include them.
                        if (!string.IsNullOrWhiteSpace(group.Name) && !string.IsNullOrWhiteSpace(nameValue[0]) && !string.IsNullOrWhiteSpace(nameValue[1]))
                        {
                            _undefinedParameters.Add((group.Name, nameValue[0], nameValue[1]));
                        }
                    }
                    
                }
                else
                {
                    Log.Info("Params list for equipment {0} includes unsplit parameter: {1}", Name, nameValueChunk);
                }
            }
        }

        /// <summary>
        /// Test only: returns true as soon as any chunk splits into a name and value whose name
        /// matches a parameter of the group, case-insensitively. Nothing is assigned.
        /// </summary>
        private bool MatchGroupParams(string source, ParameterGroup group)
        {
            var splitFormat = group.SourceExpression;
            char nameValueDelimiter = splitFormat.ParamSeparator;
            char valueValueDelimiter = splitFormat.ValueSeparator;
            
            var nameValueChunks = source.Split(new[] { nameValueDelimiter }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var nameValueChunk in nameValueChunks)
            {
                var nameValue = nameValueChunk.Split(new[] { valueValueDelimiter }, 2, StringSplitOptions.RemoveEmptyEntries);
                if (nameValue.Length == 2)
                {
                    var parameter = Parameters[group].FirstOrDefault(p => p.Parameter.Name.Equals(nameValue[0], StringComparison.InvariantCultureIgnoreCase));
                    if (parameter != null)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Drops excluded names, compared after lower-casing the key, and trims the values. Only
        /// keys already present in BaseFields are overwritten; other incoming fields are ignored.
        /// </summary>
        private void SetFieldValues(Dictionary<string, string> fields)
        {
            var filteredFields = fields.Where(f => !DbfDefinitions.EquipmentExcludedFieldNames.Contains(f.Key.ToLowerInvariant())).ToDictionary(f => f.Key, f => f.Value.Trim());
            foreach (var filteredField in filteredFields)
            {
                if (BaseFields.ContainsKey(filteredField.Key))
                {
                    BaseFields[filteredField.Key] = filteredField.Value;
                }
            }
        }

        /// <summary>
        /// Wraps failures from Save, Delete and the upgrade path. The original error is passed on
        /// as the inner exception.
        /// </summary>
        public class SaveFailedException : Exception
        {
            public SaveFailedException(string message, Exception ex = null) : base(message, ex)
            {

            }
        }

        /// <summary>
        /// Thrown by Save before anything is written, when the flattened parameters exceed the
        /// param field width. It derives from SaveFailedException, so callers catching that type
        /// also catch this one.
        /// </summary>
        public class ParameterFieldTooLongException : SaveFailedException
        {
            public ParameterFieldTooLongException(string message, Exception ex = null) : base(message, ex)
            {

            }
        }

        /// <summary>
        /// The equip.dbf record id from loading. -1 means none was supplied.
        /// </summary>
        private int _recordId = -1;
        /// <summary>
        /// This equipment's eqconfig rows as last loaded or saved. The save methods use them to
        /// choose between update and insert and to find rows to delete.
        /// </summary>
        private List<DataRow> _parameterRows = new List<DataRow>();
        /// <summary>
        /// Group name, parameter name and value of parsed entries the type does not define, written
        /// again as eqconfig rows on save.
        /// </summary>
        private List<(string, string, string)> _undefinedParameters = new List<(string, string, string)>();
    }
}
