using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text;
using JaldeMex.AlmCommon;
using JaldeMex.AlmCommon.DataAccess;

namespace JaldeMex.Alarm.Server.Connection.Manager
{
    /// <summary>
    /// Class used for generating the investigation query
    /// </summary>
    internal class DataAccessQueryBuilder : IDataAccessQueryBuilder
    {
        #region Const

        /// <summary>
        /// Suffix used for fields stored in upper case only
        /// </summary>
        public const string UpperFieldSuffix = "_upper";

        /// <summary>
        /// An opening bracket for SQL queries
        /// </summary>
        private const char SqlOpenBracket = '(';

        /// <summary>
        /// A closing bracket for SQL queries
        /// </summary>
        private const char SqlCloseBracket = ')';

        /// <summary>
        /// A space for SQL queries
        /// </summary>
        private const char SqlSpace = ' ';

        /// <summary>
        /// The SQL 'WHERE' clause
        /// </summary>
        private const string SqlWhere = "WHERE";

        /// <summary>
        /// The SQL 'SELECT' clause
        /// </summary>
        private const string SqlSelect = "SELECT";

        /// <summary>
        /// The SQL 'FROM' clause
        /// </summary>
        private const string SqlFrom = "FROM";

        /// <summary>
        /// The SQL 'ORDER BY' clause
        /// </summary>
        private const string SqlOrderBy = "ORDER BY";

        /// <summary>
        /// The SQL 'DESC' clause
        /// </summary>
        private const string SqlDescending = "DESC";

        /// <summary>
        /// The SQL 'TOP' clause
        /// </summary>
        private const string SqlTop = "TOP";

        /// <summary>
        /// The SQL 'AS' clause
        /// </summary>
        private const string SqlAs = "AS";

        /// <summary>
        /// The SQL 'ON' clause
        /// </summary>
        private const string SqlOn = "ON";

        /// <summary>
        /// The SQL 'LEFT OUTER JOIN' clause
        /// </summary>
        private const string SqlLeftOuterJoin = " LEFT OUTER JOIN ";

        /// <summary>
        /// The SQL 'INNER JOIN' clause
        /// </summary>
        private const string SqlInnerJoin = " INNER JOIN ";

        /// <summary>
        /// The SQL 'UPPER' prefix 
        /// </summary>
        private const string SqlUpper = "UPPER";

        /// <summary>
        /// A table containing state numers displayed in all 16 bits of state numeric 
        /// </summary>
        [Flags]
        private enum StateNumericValue
        {
            DigOn = 1,
            AnaOnFirst = 8,
            Unack = 256,
            Disabled = 512,
            MultiDigOn = 2048,
            EventState = 16
        }

        #endregion

        #region Fields

        /// <summary>
        /// It contains all fields we want to return in resultset
        /// </summary>
        private readonly Dictionary<AlarmFields, IDataPath> _selectedfields = new Dictionary<AlarmFields,IDataPath>();

        /// <summary>
        /// A list of all tables required by select fields and filter constraints
        /// </summary>
        private readonly List<string> _selectedTables = new List<string>();

        protected Dictionary<AlarmFields, IDataPath> _translateField = DataAccessQueryBuilder.TranslateSoeField;
        protected IDataParser _parser = DataAccessQueryBuilder.ParseSoe;

        #endregion

        #region Property

        /// <summary>
        /// Getter/Setter for the name of the cluster
        /// </summary>
        public virtual  string ClusterName { get; set; }

        /// <summary>
        /// Getter/Setter for the fields we need to select
        /// </summary>
        private  Dictionary<AlarmFields, IDataPath> SelectedFields
        {
            get
            {
                return _selectedfields;
            }
        }

        /// <summary>
        /// Getter/Setter for the tables we need to select from
        /// </summary>
        private List<string> SelectedTables
        {
            get
            {
                return _selectedTables;
            }
        }

        /// <summary>
        /// Getter for the order of by prority
        /// </summary>
        private static List<string> TableJoinPriorities { get; set; } = new List<string>
        {
            AlarmTable.CDBEventJournal.ToString(),
            AlarmTable.CDBAlarmSummary.ToString(),
            AlarmTable.CIAlarmObject.ToString()
        };

        #endregion

        #region Public Methods
        protected virtual void Initialize(IAlarmFilter filter)
        {
            if (filter != null)
            {
                switch (filter.Type)
                {
                    case FilterType.Configuration:
                        _translateField = DataAccessQueryBuilder.TranslateConfigField;
                        _parser = DataAccessQueryBuilder.ParseConfig;
                        break;
                    case FilterType.HistoricalCurrentAlarmExt:
                    case FilterType.RealtimeCurrentAlarmExt:
                        _translateField = DataAccessQueryBuilder.TranslateCaeField;
                        _parser = DataAccessQueryBuilder.ParseCae;
                        break;
                    default:
                        _translateField = DataAccessQueryBuilder.TranslateSoeField;
                        _parser = DataAccessQueryBuilder.ParseSoe;
                        break;
                }
            }
            else
            {
                _translateField = DataAccessQueryBuilder.TranslateSoeField;
            }
        }
        /// <summary>
        /// Generates the SQL query to gather recordsets based on the filter parameters.
        /// </summary>
        /// <param name="filter">The set of filter conditions used when querying the data.</param>
        /// <param name="cluster">The name of the cluster the query is for.</param>
        /// <param name="localizedDictionary">The dictionary of localized strings used to filter the data.</param>
        /// <returns>The generated SQL query.</returns>
        public string GenerateQuery(IAlarmFilter filter, string cluster, Dictionary<string, string> localizedDictionary)
        {
            // Callers of this overload always get deleted current-alarm-extension records filtered
            // out; use the QueryOptions overload to keep them.
            QueryOptions options = new QueryOptions { FilterDeletedCAERecords = true };
            return this.GenerateQuery(filter, cluster, localizedDictionary, options, new string[] { });
        }

        /// <summary>
        /// Passes no extra constraints, so any $n$ markers in the row filter stay in the WHERE
        /// clause as written.
        /// </summary>
        public string GenerateQuery(IAlarmFilter filter, string cluster, Dictionary<string, string> localizedDictionary, QueryOptions options)
        {
            return this.GenerateQuery(filter, cluster, localizedDictionary, options, new string[] { });
        }

        /// <summary>
        /// Deleted current-alarm-extension records are filtered out here as in the plain overload;
        /// only the constraint substitution differs.
        /// </summary>
        public string GenerateQuery(IAlarmFilter filter, string cluster, Dictionary<string, string> localizedDictionary, string[] extraConstraints)
        {
            QueryOptions options = new QueryOptions { FilterDeletedCAERecords = true };
            return this.GenerateQuery(filter, cluster, localizedDictionary, options, extraConstraints);
        }

        /// <summary>
        /// Generates the SQL query to gather recordsets based on the filter parameters.
        /// </summary>
        /// <param name="filter">The set of filter conditions used when querying the data.</param>
        /// <param name="cluster">The name of the cluster the query is for.</param>
        /// <param name="localizedDictionary">The dictionary of localized strings used to filter the data.</param>
        /// <param name="options">Different options available when generating the query</param>
        /// <param name="extraConstraints">A vector containing a number of constraints to be added to the query after generation</param>
        /// <returns>The generated SQL query.</returns>
        public string GenerateQuery(IAlarmFilter filter, string cluster, Dictionary<string, string> localizedDictionary, QueryOptions options,
                                    string[] extraConstraints)
        {
            // The builder keeps the selected fields and tables between calls, so they must be
            // cleared first or the previous query's tables and columns leak into this one. Because
            // of this shared state an instance can build only one query at a time.
            Reset();
            // Must run before any field lookup, because it picks the translation table and parser
            // that SelectField, WhereClause and OrderByField read.
            this.Initialize(filter);
            
            // Set before selecting fields: SelectField skips the Cluster column when a name is
            // given, and the key filter and parser compare against it.
            ClusterName = cluster;

            // This will always need to be part of the query for it to work
            List<string> queryTables = this.SelectedTables;

            // This list contains the fields that will be selected by the query.
            var queryFields = new List<AlarmFields>();
            // Item1 is the SQL source expression and Item2 the column alias; together they become
            // "Item1 AS Item2" in the select list.
            var queryItems = new List<Tuple<string, string>>(); //string is the table.field where this field can be found, string is the temporary field name

            if (filter != null)
            {
                // The primary keys of the filter type are always selected first so every returned
                // row can be identified, whatever fields the caller asked for.
                queryFields.AddRange(AlarmFilterConstants.PrimaryKeysByType[filter.Type]);
                if ((filter.Type == FilterType.Common) || (filter.Type == FilterType.Listview))
                {
                    // Classification is forced into the select list for these types because the
                    // WHERE clause below filters on CLASSIFICATION.
                    queryFields.Add(AlarmFields.Classification);
                }
                // The current-alarm-extension and summary types always need these columns
                // alongside the keys.
                if ((filter.Type == FilterType.HistoricalCurrentAlarmExt) || (filter.Type == FilterType.RealtimeCurrentAlarmExt) ||
                    (filter.Type == FilterType.HistoricalCurrentAlarmSummary))
                {
                    queryFields.Add(AlarmFields.ViewSequence);
                    queryFields.Add(AlarmFields.AlarmSource);
                    queryFields.Add(AlarmFields.Id);
                }
                if (filter.FieldNameList != null)
                {
                    queryFields.AddRange(filter.FieldNameList);
                }

                // A field listed twice in queryFields is selected only once, because SelectField
                // returns nothing for a field already recorded in SelectedFields.
                foreach (var field in queryFields)
                {
                    // It is faster to push the UPPER into the select than execute a function on each row in the WHERE
                    // expression. So if we need this field for ordering and it has a upper-case field, we select this.
                    bool requireUpper = filter.OrderbyKeyList != null && filter.OrderbyKeyList.Any(kvp => kvp.Key == field);
                    queryItems.CheckedAddRange(SelectField(field, queryTables, ClusterName, requireUpper, filter.Type));
                }
            }
            else
            {
                // Add everything
                foreach (AlarmFields field in _translateField.Keys)
                {
                    // With no filter every translated field is selected; FilterType.None routes
                    // the special fields to their CIAlarmObject forms.
                    queryItems.CheckedAddRange(SelectField(field, queryTables, ClusterName, false, FilterType.None));
                }
            }
            
            // Create the where clause
            string whereClause = string.Empty;
            if (filter != null)
            {
                HashSet<string> usedDatabaseFields;
                HashSet<AlarmFields> usedClientFields;
                // WhereClause can add tables to queryTables and reports which client-side fields
                // the parsed filter uses; both are needed before the FROM clause and select list
                // are final.
                whereClause = WhereClause(filter, queryTables, localizedDictionary, options, out usedDatabaseFields, out usedClientFields);
                
                // If there are key constraints, they should be used instead of where constraints.
                if (filter.Keys != null && filter.Keys.Any())
                {
                    // Key rows for other clusters are dropped inside KeyFilterExpr, so this can
                    // come back empty even when Keys is not.
                    string keyFilterExpr = KeyFilterExpr(filter.Keys, ClusterName, filter.Type);
                    if (!string.IsNullOrEmpty(keyFilterExpr))
                    {
                        if (!string.IsNullOrEmpty(whereClause))
                        {
                            // The key expression is ANDed with the existing clause, so keys narrow
                            // the filter rather than replace it. Brackets keep the OR terms of the
                            // key expression from binding to the clause before it.
                            whereClause = "(" + whereClause + ") AND (" + keyFilterExpr + ")";
                        }
                        else
                        {
                            whereClause = keyFilterExpr;
                        }
                    }
                }

                if (!string.IsNullOrEmpty(whereClause))
                {
                    // Substitution runs only on a non-empty clause, so extra constraints are
                    // ignored when the filter yields no WHERE text.
                    whereClause = (" " + SqlWhere + " ") + whereClause;

                    if (extraConstraints.Any())
                    {
                        whereClause = SubstituteConstraints(whereClause, extraConstraints);
                    }
                }

                //select the additional files got from WhereClause
                if (usedClientFields != null)
                {
                    // Fields the parsed filter refers to must be in the select list so later
                    // client-side filtering can read them from each row.
                    foreach (var field in usedClientFields)
                    {
                        // A field is added when it is not a plain table column, or when it is one
                        // but was not already part of queryFields.
                        if (!IsDatabaseField(field) || !queryFields.Contains(field))
                        {
                            bool requireUpper = filter.OrderbyKeyList != null && filter.OrderbyKeyList.Any(kvp => kvp.Key == field);
                            queryItems.CheckedAddRange(SelectField(field, queryTables, ClusterName, requireUpper, filter.Type));
                        }
                    }
                }
            }
            
            // Create the Order by clause
            string orderBy = string.Empty;
            // The ORDER BY keyword is kept only when at least one entry resolves to a field name.
            if (filter != null && filter.OrderbyKeyList != null && filter.OrderbyKeyList.Count > 0)
            {
                bool first = true;
                orderBy += (SqlOrderBy + SqlSpace);
                foreach (var order in filter.OrderbyKeyList)
                {
                    // OrderByField also adds the field's tables to queryTables, so this loop must
                    // run before the FROM clause is built.
                    string field = OrderByField(order, queryTables);
                    if (!string.IsNullOrEmpty(field))
                    {
                        orderBy += (first ? field : (", " + field));
                        // Ordering by a field implies we need to select it
                        queryItems.CheckedAddRange(SelectField(order.Key, queryTables, ClusterName, true, filter.Type));
                        first = false;
                    }
                }
                if (first)
                {
                    orderBy = string.Empty;
                }
            }


            // Create the top expression
            string top = SelectTOP(filter);

            // top already ends with a space, e.g. "SELECT TOP(100) " followed by "a AS B, c AS D".
            string selectedFields = top + string.Join(", ", queryItems.Select(obj => obj.Item1 + " " + SqlAs + " " + obj.Item2));

            // This is alldone using brackets to ensure order; 
            // It is not safe to filter on just the current table, as alarms may exist where they only exist
            // on the target table.
            string queryFrom = FromTable(queryTables, filter == null ? FilterType.Configuration : filter.Type);

            // The FROM clause is built only after the select list, WHERE and ORDER BY have added
            // every table they need to queryTables.
            string query = selectedFields + " " + queryFrom + " " +
                          (String.IsNullOrEmpty(whereClause) ? String.Empty : whereClause + " ") +
                          orderBy;

            
            // The full query is logged only when this logging constraint accepts the message.
            LoggingConstraint log = LoggingConstraint.Create(40, System.Diagnostics.TraceEventType.Information, "AlarmServerComms");
            // dump query result
            if (log != null && log.Accepted())
            {
                // Logs the final query text, including any substituted constraints.
                LoggingHelper.WriteLog(log,new FormatHelper[]{LoggingHelper.FormattedMethodName("DataAccess.GenerateQuery"),
                                                FormatHelper.Create(" Query={0}",query)});
            }

            return query;
        }

        /// <summary>
        /// Formats the table so it has the cluster name.
        /// </summary>
        /// <param name="table">The table to format.</param>
        public void FormatTable(DataTable table)
        {
            // make sure we have a cluster column
            LoggingHelper.WriteLog(LoggingConstraint.Create(30, System.Diagnostics.TraceEventType.Information, "AlarmServerComms"),LoggingHelper.FormattedMethodName("DataAccess.FormatTable"));
            // Every row gets the cluster name written into this column by FormatRowValues, so it
            // must exist before the row loop.
            if (table.Columns.Contains("CLUSTER") == false)
            {
                // We always want to add it for slight optimization purposes
                table.Columns.Add(new DataColumn("CLUSTER", typeof(String)));
            }

            // We need to remove the upper columns.  Add all columns with the upper suffix to a temporary list.
            List<DataColumn> columnsToBeRemoved = table.Columns.Cast<DataColumn>().Where(column => column.ColumnName.Contains(UpperFieldSuffix)).ToList();

            // Go through the select fields and see if there are any where a join was made.  Those multiple columns must be removed as well
            foreach (var selectedField in SelectedFields.Values.Cast<DataPath>().Where(selectedField => selectedField != null))
            {
                // SelectField aliases the first table's column with the plain name and the
                // following ones with the name plus 1, 2 and so on; only the first is kept. A path
                // with one table adds nothing here.
                for (int i = 1; i < selectedField.CSTableNames.Count; i++)
                {
                    // The column indexer returns null for a name that is not in the table; such
                    // entries are dropped by the null check below.
                    columnsToBeRemoved.Add(table.Columns[selectedField.CSFieldName + i.ToString(CultureInfo.InvariantCulture)]);
                }
            }

            // Remove each column
            foreach (var column in columnsToBeRemoved.Where(col => col != null))
            {
                // Columns are removed after the whole list is built, since removing them while
                // enumerating table.Columns would change the collection being read.
                table.Columns.Remove(column);
            }

            // Runs after the column removal so only kept columns are visible when rows are
            // formatted.
            foreach (DataRow row in table.AsEnumerable())
            {
                // Fills CLUSTER, replaces empty or pre-1970 dates and adds prefixes; see
                // FormatRowValues.
                FormatRowValues(row);
            }
        }
        #endregion

        #region Private Static
        /// <summary>
        /// Builds "FROM ..." for the given tables; the list may be reordered in place.
        /// </summary>
        internal static string FromTable(List<string> tables, FilterType type)
        {
            string queryFrom = "FROM ";

            // With several tables they are joined from the one that comes first after
            // prioritising, using its Id as the join key.
            if (tables.Count > 1)
            {
                // The IFEXISTS function was removed from the select statement for performance reasons.  Instead, order the priorities of the tables returned
                // so the first one is the one with the most data.  If that does not exist (i.e. was determined by IFEXISTS), the second, etc.
                PrioritizeTables(tables);

                // The enumerator starts before the first table, so JoinTables' first MoveNext
                // lands on tables[0] and uses it as the base of the join.
                IEnumerator<string> enumerator = tables.GetEnumerator();
                enumerator.Reset();

                // The key path is built from the first table after prioritising; JoinTables
                // matches its Name by prefix to choose which state column the decode joins read.
                DataPath keyfield = new DataPath(tables[0], "Id", System.TypeCode.Int32, false);
                queryFrom += JoinTables(string.Empty, keyfield, enumerator);
            }
            else if (tables.Count == 1)
            {
                // Here tables.Count is 1, so the first table is always used.
                queryFrom += tables.Count > 0 ? tables[0] : AlarmTable.CIAlarmObject.ToString();
            }
            else
            {
                // No table was collected, so the default table for the filter type is used; a null
                // filter is passed in as Configuration, which gives CIAlarmObject.
                queryFrom += DefaultTable(type);
            }
            
            return queryFrom;
        }

        //reorder the tables based on the join priority
        internal static void PrioritizeTables(List<string> tables)
        {
            int total = tables.Count;
            // Sorting first makes the order of the tables after the priority ones stable, whatever
            // order they were added in.
            tables.Sort();    //keep all tables alphabetically first, then we will put the high priority tables first
            if (TableJoinPriorities != null)
            {
                int cuurentPriority = 0;
                foreach (string priority in TableJoinPriorities)
                {
                    // The search starts at cuurentPriority, so tables already moved to the front
                    // are not checked again.
                    for (int j = cuurentPriority; j < total; j++)
                    {
                        string table = tables[j];
                        if (priority == table)
                        {
                            if (j > cuurentPriority)
                            {
                                // Moving the table leaves the list size the same, so total stays
                                // valid for the next priority.
                                tables.RemoveAt(j);
                                tables.Insert(cuurentPriority, table);
                            }
                            // Counts only priority tables that are present, so a missing priority
                            // table does not leave a gap at the front.
                            cuurentPriority++;
                            // Ends the inner loop once the priority table is placed.
                            j = total;
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Example: "STATEDESC" becomes "STATEDESC_upper". FormatTable removes any column whose
        /// name contains this suffix.
        /// </summary>
        internal static string FieldNameToUpperAlias(string fieldName)
        {
            return fieldName + UpperFieldSuffix;
        }

        /// <summary>
        /// This method takes a list of tables and puts them into an SQL query, of the form:
        /// ((((CIAlarmObject) LEFT JOIN CAlarm on CIAlarmObject.Id=CAlarm.Id)) LEFT JOIN CIMultiStateDigAlarm ON  CIAlarmObject.Id=CIMultiStateDigAlarm.Id))
        /// </summary>
        /// <param name="currentjoin">The string already joined</param>
        /// <param name="keyfield">The field used to join the next table</param>
        /// <param name="tables">The enumerator moving around the list of tables to join</param>
        /// <returns>query</returns>
        internal static string JoinTables(string currentjoin, DataPath keyfield, IEnumerator<string> tables)
        {
            // Each recursive call consumes one table from the enumerator and wraps the join so far
            // in another bracket level.
            string queryfrom = currentjoin;

            // Every decode join reads keyfield.Name, so a null key is rejected before any table is
            // consumed.
            if (keyfield == null)
            {
                throw new AlarmModelException("keyfield", AlarmError.InvalidArgument);
            }

            if (tables != null && tables.MoveNext())
            {
                // Blank table names are skipped and the next table is tried.
                if (string.IsNullOrWhiteSpace(tables.Current) == false)
                {
                    if (String.IsNullOrWhiteSpace(currentjoin))
                    {
                        // The first table has no join so far; it becomes the base text and the
                        // rest are joined onto it.
                        queryfrom = JoinTables(tables.Current, keyfield, tables);
                    }
                    else
                    {
                        string leftouterjoin = SqlLeftOuterJoin;

                        // When the summary table follows the event journal it is joined on
                        // InvariantRecordId instead of the key field.
                        if (tables.Current == AlarmTable.CDBAlarmSummary.ToString() && currentjoin.Contains(AlarmTable.CDBEventJournal.ToString()))
                        {
                            // For multi-state alarm, the DTAlarmSumState table is joined
                            // backwards with the CDBAlarmSummary table.  When we get here, we
                            // discard that join and redo it in the opposite order.
                            // 
                            // For other alarms we may expect to see this work; For mutli-state alarms,
                            // we comfirmed it fails on alarms in the CDBAlarmSummary table, but there is
                            // not a strong reason to think it won't work on CIAlarmObject or CDBEventJournal
                            // also.  For now we just apply the work around for this alarm, where it's know
                            // to be a problem.
                            queryfrom = JoinTables("(" + currentjoin + leftouterjoin + tables.Current
                                                             + " " + SqlOn + " " + AlarmTable.CDBEventJournal.ToString()
                                                             + ".InvariantRecordId=" + tables.Current
                                                             + ".InvariantRecordId)"
                                                             ,keyfield,tables);
                        }
                        else if (tables.Current == AlarmTable.DTAlarmState.ToString())
                        {
                            // In CS alarm state, numeric is 16bit for both ana and dig.
                            // For ana, eg. TRIP, numeric is = 32784; For dig, numeric = 2048.
                            // The lower 4 bits store the state of the alarm.
                            currentjoin = "(" + currentjoin + leftouterjoin + tables.Current
                                                             + " " + SqlOn ;
                            // The lower 4 bits of the state value select the DTAlarmState row.
                            // Example: 265 gives MOD(265,16)=9, so it joins on StateBits=9.
                            if (keyfield.Name.StartsWith(AlarmTable.CDBAlarmSummary.ToString()))
                            {
                                currentjoin += " MOD(" + AlarmTable.CDBAlarmSummary.ToString() + ".CustomNumericField7," + 16.ToString(CultureInfo.InvariantCulture) + ")=";
                            }
                            else if (keyfield.Name.StartsWith(AlarmTable.CDBEventJournal.ToString()))
                            {
                                currentjoin += " MOD(" + AlarmTable.CDBEventJournal.ToString() + ".CustomNumericField2," + 16.ToString(CultureInfo.InvariantCulture) + ")=";
                            }
                            else
                            {
                                currentjoin += " MOD(" + AlarmTable.CIAlarmObject.ToString() + ".StateNumeric," + 16.ToString(CultureInfo.InvariantCulture) + ")=";
                            }
                            currentjoin += AlarmTable.DTAlarmState.ToString() + ".StateBits)";
                            queryfrom = JoinTables(currentjoin, keyfield, tables);
                        }
                        else if (tables.Current == AlarmTable.DTAlarmSumState.ToString())
                        {
                            // For multi-state, the lower 4 bits store the state description.
                            string joincondition = null;
                            if (keyfield.Name.StartsWith(AlarmTable.CDBAlarmSummary.ToString()))
                            {
                                // Only the summary and event journal bases have a join condition
                                // here; for any other base the table is not joined and the
                                // remaining tables are joined as usual.
                                joincondition = " MOD(" + AlarmTable.CDBAlarmSummary.ToString() + ".CustomNumericField1," + 16.ToString(CultureInfo.InvariantCulture) + ")=" + tables.Current + ".StateBits)";
                            }
                            else if (keyfield.Name.StartsWith(AlarmTable.CDBEventJournal.ToString()))
                            {
                                joincondition = " MOD(" + AlarmTable.CDBEventJournal.ToString() + ".CustomNumericField2," +  16.ToString(CultureInfo.InvariantCulture) + ")=" + tables.Current + ".StateBits)";
                            }

                            if (joincondition != null) 
                            {
                                currentjoin = "(" + currentjoin + leftouterjoin + tables.Current
                                                                 + " " + SqlOn + joincondition;
                                queryfrom = JoinTables(currentjoin, keyfield, tables);
                            }
                            else
                            {
                                queryfrom = JoinTables(currentjoin, keyfield, tables);
                            }
                        }
                        else if (tables.Current == AlarmTable.DTAlarmLogState.ToString())
                        {
                            // For log and signal fun alarm, the state numeric is stored in three bytes. It starts at the lower 9th bit,
                            // So, StateNumeric/16  remove the first 4 bytes, this push the higher 9th bit to the end of the 3 bytes,
                            // Mod(x, 2=> check last bit, = 0: single on; =1 dual on to lower 9th bit.
                            currentjoin = "(" + currentjoin + leftouterjoin + tables.Current
                                                             + " " + SqlOn;
                            string keyFieldName = String.Empty;
                            if (keyfield.Name.StartsWith(AlarmTable.CDBAlarmSummary.ToString()))
                            {
                                keyFieldName = AlarmTable.CDBAlarmSummary.ToString() + ".CustomNumericField7";
                            }
                            else if (keyfield.Name.StartsWith(AlarmTable.CDBEventJournal.ToString()))
                            {
                                keyFieldName = AlarmTable.CDBEventJournal.ToString() + ".CustomNumericField2";
                            }
                            else
                            {
                                keyFieldName = AlarmTable.CIAlarmObject.ToString() + ".StateNumeric";
                            }

                            // When bits 4 to 7 hold 10 the join uses the low 4 bits, otherwise
                            // bits 4 to 7 kept in place. Example: 163 gives 163/16=10, so
                            // MOD(163,16)=3; 83 gives 83/16=5, so MOD(5*16,256)=80.
                            currentjoin += " (CASE WHEN MOD(" + keyFieldName  +  "/" + 16.ToString(CultureInfo.InvariantCulture) + ","
                                                            + 16.ToString(CultureInfo.InvariantCulture) + ")=" 
                                                            + 10.ToString(CultureInfo.InvariantCulture) + " THEN MOD("
                                                            + keyFieldName + ", " 
                                                            + 16.ToString(CultureInfo.InvariantCulture)
                                                            + ") ELSE MOD(((" + keyFieldName + "/"
                                                            + 16.ToString(CultureInfo.InvariantCulture)
                                                            + ")*" + 16.ToString(CultureInfo.InvariantCulture) + "),"
                                                            + 256.ToString(CultureInfo.InvariantCulture) + ") END)="
                                                            + AlarmTable.DTAlarmLogState.ToString() + ".StateBits" + ")";

                            queryfrom = JoinTables(currentjoin, keyfield, tables);
                        }
                        else if (tables.Current == AlarmTable.DTTimeQuality.ToString())
                        {
                            //The quality stored in CI/CDBEventJournal table is in 4bytes. It starts at the lower 9th bit
                            //The lower 1st byte is for TimeQuality, DivideBy 256, Remove the last 1 Byte
                            string joincondition = string.Empty;
                            // Integer division by 256 drops the lowest byte. Example: 770/256=3,
                            // so the row with TimeQuality 3 is joined.
                            if (keyfield.Name.StartsWith(AlarmTable.CDBEventJournal.ToString()))
                            {
                                joincondition = AlarmTable.CDBEventJournal.ToString() + ".CustomNumericField3 / " + 256.ToString(CultureInfo.InvariantCulture) + " ";
                            }
                            else
                            {
                                // The summary holds no quality, so any other base reads that of
                                // its alarm object.
                                joincondition = AlarmTable.CIAlarmObject.ToString() + ".Quality / " + 256.ToString(CultureInfo.InvariantCulture) + " ";
                            }

                            queryfrom = JoinTables("(" + currentjoin + leftouterjoin + tables.Current
                                                            + " " + SqlOn + " " + joincondition
                                                            + "=" + tables.Current + "."
                                                            + "TimeQuality)", keyfield, tables);
                        }
                        else if (tables.Current == AlarmTable.DTAlarmType.ToString())
                        {
                            // Type is stored little endian – least significant byte first
                            // Mask using most significant byte
                            string val;
                            // Compares the leading characters of the key name with the table name,
                            // the same test as StartsWith with ordinal comparison.
                            if (String.Compare(keyfield.Name.Substring(0, Math.Min(AlarmTable.CDBAlarmSummary.ToString().Length, keyfield.Name.Length)),AlarmTable.CDBAlarmSummary.ToString(),StringComparison.Ordinal) == 0)
                            {
                                val = AlarmTable.CDBAlarmSummary.ToString() + ".CustomNumericField7";
                            }
                            else if (string.Compare(keyfield.Name.Substring(0, Math.Min(AlarmTable.CDBEventJournal.ToString().Length, keyfield.Name.Length)), AlarmTable.CDBEventJournal.ToString(), StringComparison.Ordinal) == 0)
                            {
                                val = AlarmTable.CDBEventJournal.ToString() + ".CustomNumericField2";
                            }
                            else
                            {
                                val = AlarmTable.CIAlarmObject.ToString() + ".StateNumeric";
                            }

                            string typeBits = AlarmTable.DTAlarmType.ToString() + ".TypeBits";
                            // The first part holds only when val is above 0; the second keeps bits
                            // 8 and 9 of val. Example: val 770 gives
                            // MOD(770,1024)-MOD(770,256)=770-2=768, which must equal TypeBits.
                            string cond = " (" + val + " + " + typeBits + " > " + typeBits
                                          + ") AND (Mod(" + val + ", " + 1024.ToString(CultureInfo.InvariantCulture) + ")" + " - " + "Mod(" + val
                                          + ", " + 256.ToString(CultureInfo.InvariantCulture) + ") = " + typeBits + ")";

                            currentjoin = "(" + currentjoin + leftouterjoin + tables.Current
                                                            + " " + SqlOn + cond + ")";
                            queryfrom = JoinTables(currentjoin, keyfield, tables);
                        }
                        else
                        {
                            // Other tables join on the same column as the key field, e.g.
                            // "CIAlarmObject.Id=CAlarm.Id".
                            queryfrom = JoinTables("(" + currentjoin + leftouterjoin + tables.Current
                                                            + " " + SqlOn + " " + keyfield.Name
                                                            + "=" + tables.Current + "." + keyfield.CSFieldName
                                                            + ")", keyfield, tables);
                        }
                    }
                }
                else
                {
                    //don't know why this weird table name appears
                    return JoinTables(currentjoin, keyfield, tables);
                }
            }
            return queryfrom;
        }

        /// <summary>
        /// Returns the same translation table Initialize chooses for the filter's type, without
        /// changing this instance.
        /// </summary>
        internal static IDictionary<AlarmFields, IDataPath> GetTranslateFields(IAlarmFilter filter)
        {
            if (filter != null)
            {
                switch (filter.Type)
                {
                    case FilterType.Configuration:
                        return DataAccessQueryBuilder.TranslateConfigField;
                    case FilterType.HistoricalCurrentAlarmExt:
                    case FilterType.RealtimeCurrentAlarmExt:
                        return DataAccessQueryBuilder.TranslateCaeField;
                    default:
                        return DataAccessQueryBuilder.TranslateSoeField;
                }
            }
            return DataAccessQueryBuilder.TranslateSoeField;
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// Returns null both for a field with no translation and for a path that is not a DataPath.
        /// </summary>
        internal DataPath GetDataPath(AlarmFields cifield)
        {
            IDataPath path = null;
            _translateField.TryGetValue(cifield, out path);
            return path as DataPath;
        }

        /// <summary>
        /// Selects a particular field for retrieval in the query.
        /// </summary>
        /// <param name="field">The alarm filed to look up in the translation table.</param>
        /// <param name="tables">The list of tables where the field can be found.</param>
        /// <param name="cluster">The name of the cluster this query is for.</param>
        /// <param name="isOrderedBy">Whether the field is used by the order by clause.</param>
        /// <param name="type">filter type value.</param>
        /// <returns>A list of tuples containing the name of the source field, the name of the destination field.</returns>
        internal List<Tuple<string, string>> SelectField(AlarmFields field, List<string> tables, string cluster, bool isOrderedBy, FilterType type)
        {
            List<Tuple<string, string>> queryField = null;
            // A field already selected yields null here, which callers pass on to CheckedAddRange.
            if (IsFieldSelected(field) == false)
            {
                // special handling of non-database fileds which need to use database field plus extra logic
                if (field != AlarmFields.Cluster || String.IsNullOrEmpty(cluster))
                {
                    // These flags are computed from the state value in SQL rather than read from a
                    // column.
                    if (field == AlarmFields.Active)
                    {
                        queryField = SelectFieldActive(tables, type);
                    }
                    else if (field == AlarmFields.Acknowledged)
                    {
                        queryField = SelectFieldAcknowledged(tables, type);
                    }
                    else if (field == AlarmFields.Disabled)
                    {
                        queryField = SelectFieldDisabled(tables, type);
                    }
                    else if (field == AlarmFields.StateBits)
                    {
                        queryField = SelectFieldStateBits(tables, type);
                    }
                    else if (field == AlarmFields.AlarmArea || field == AlarmFields.AlarmCategory ||
                             field == AlarmFields.AlarmType || field == AlarmFields.TypeNum)
                    {
                        queryField = SelectFieldUserEvent(tables, type, field);
                    }
                    else
                    {
                        switch (type)
                        {
                            case FilterType.HistoricalCurrentAlarmExt:
                            case FilterType.RealtimeCurrentAlarmExt:
                            case FilterType.HistoricalCurrentAlarmSummary:
                                // StateDesc for these types is looked up from the state value and
                                // CIMultiStateDigAlarm; for other types it comes from the
                                // translation table.
                                if (field == AlarmFields.StateDesc)
                                {
                                    queryField = SelectFieldStateDesc(tables, type, isOrderedBy);
                                    break;
                                }
                                else
                                {
                                    queryField = SelectField(GetDataPath(field), field, tables, cluster, isOrderedBy);
                                    break;
                                }
                            default:
                                queryField = SelectField(GetDataPath(field), field, tables, cluster, isOrderedBy);
                                break;
                        }
                    }
                }
            }
            return queryField;
        }

        internal string SelectTOP(IAlarmFilter filter)
        {
            string top = SqlSelect + " ";
            if (filter != null)
            {
                int maxRows = filter.MaxRows;
                // Zero or a negative MaxRows means no row limit. Example: 100 gives "SELECT
                // TOP(100) ".
                if (maxRows > 0)
                {
                    top = String.Format("{0} {1}({2}) ", SqlSelect, SqlTop, maxRows.ToString(CultureInfo.InvariantCulture));
                }
            }
            return top;
        }
        internal string OrderByField(KeyValuePair<AlarmFields, SortingDirection> order, List<string> tables)
        {
            // Cluster is filled on the client, so it cannot appear in the SQL ORDER BY.
            if (order.Key == AlarmFields.Cluster)
            {
                // omit this field
                return "";
            }
            DataPath path = GetDataPath(order.Key);
            string alarmFieldToName = DataAccessFilterEngineHelper.AlarmFieldToName(order.Key);
            if (path != null)
            {

                // String table fields are ordered by their upper-case alias, which GenerateQuery
                // selects by passing isOrderedBy=true. Fields with no table are ordered by their
                // plain alias.
                StringBuilder field = new StringBuilder((path.Type == System.TypeCode.String && path.HasTable) ? FieldNameToUpperAlias(alarmFieldToName) : alarmFieldToName);
                field.Append(SqlSpace);
                if (order.Value == SortingDirection.Descending)
                {
                    field.Append(SqlDescending);
                    field.Append(SqlSpace);
                }
                if (tables != null)
                {
                    var pathNames = path.CSTableNames;
                    // Adds the tables the ordered field lives in, so the FROM clause joins them.
                    foreach (string tableName in pathNames)
                    {
                        if (tables.Find(delegate(string s) { return s == tableName; }) == null)
                        {
                            tables.Add(tableName);
                        }
                    }
                }
                return field.ToString();
            }
            else
            {
                // Fields with no translation are ordered by their alias as it stands; no table is
                // added for them.
                return alarmFieldToName;
            }
        }

        /// <summary>
        /// Creates the where clause for the query based on a filter.
        /// </summary>
        /// <param name="filter">The filter containing the conditions to use in the query.</param>
        /// <param name="tables">The list of tables that are part of this query.</param>
        /// <param name="localizedDictionary">The dictionary of localized strings that need to be excluded from the query.</param>
        /// <param name="options">Options related to how the where clause is generated</param>
        /// <param name="usedDatabaseFields">OUT paramter containing database fields that are required based on the where criteria of the filter</param>
        /// <param name="usedClientFields">OUT parameter containing client fields for which we need to return all the rows, were further filtering will </param>
        /// <returns>The where clause fo the query.</returns>
        internal string WhereClause(IAlarmFilter filter, List<string> tables, Dictionary<string, string> localizedDictionary, QueryOptions options,
                                    out HashSet<string> usedDatabaseFields, out HashSet<AlarmFields> usedClientFields)
        {
            string queryclause = string.Empty;
            usedDatabaseFields = null;
            usedClientFields = null;

            // Add the specific queries, if any
            if (!String.IsNullOrWhiteSpace(filter.ParsedRowFilter) && (_parser.Parse(filter.ParsedRowFilter, ClusterName, out usedDatabaseFields, out usedClientFields, out queryclause) == AlarmError.Ok) &&
                !String.IsNullOrWhiteSpace(queryclause) && tables != null && usedDatabaseFields != null)
            {
                // Because the query process currently evaluates secondary tables by 'IFEXIST' statement includes 
                // in parameter list. The same table may be repeated appeared in query statement. 
                // To eliminate the impact of duplicated table name, check the existing in duplication case for db field.
                foreach (var field in usedDatabaseFields)
                {
                    // The part before the first dot is the table name, e.g. "CIAlarmObject" from
                    // "CIAlarmObject.Name".
                    string[] fields = field.Split(new[] { '.' }, StringSplitOptions.RemoveEmptyEntries);
                    if (fields != null && fields.Length > 0)
                    {
                        // Note: no result returned if construct expression below: tables.Contains(fields[0])
                        string tablename = fields[0];
                        // The table is added once; an existing entry is left alone.
                        if (tables.Find(delegate(string s) { return s == tablename; }) == null)
                        {
                            tables.Add(tablename);
                        }
                    }
                }
            }
            if ((filter.Type == FilterType.HistoricalCurrentAlarmExt ||
                 filter.Type == FilterType.RealtimeCurrentAlarmExt) ||
                 filter.Type == FilterType.HistoricalCurrentAlarmSummary)
            {
                // Keeps rows with a negative RECNO, and rows with a positive RECNO only when TAG
                // is set; rows with RECNO 0 are excluded.
                string condition = String.Format("({0} < 0 OR ({0} > 0 AND {1} IS NOT NULL))", "RECNO", "TAG");
                queryclause = String.IsNullOrEmpty(queryclause) ? condition : String.Format("({0}) AND {1}", queryclause, condition);

                // Controlled by QueryOptions; the overloads without options turn it on.
                if (options.FilterDeletedCAERecords)
                {
                    // Produces "DELETED=0" ANDed onto the clause.
                    string deletedcondition = string.Format("{0}={1}", "DELETED", 0.ToString(CultureInfo.InvariantCulture));
                    queryclause = String.IsNullOrEmpty(queryclause) ? deletedcondition : string.Format("({0}) AND {1}", queryclause, deletedcondition);
                }
            }
            if (filter.Type == FilterType.Common ||
                filter.Type == FilterType.Listview)
            {
                // Don't show configuration alarms
                string configstr = (localizedDictionary != null &&
                                    localizedDictionary.ContainsKey("Configuration") &&
                                    !localizedDictionary["Configuration"].StartsWith("CS_ONLY")) ? 
                                        localizedDictionary["Configuration"] : "Configuration";

                // The value is placed in a quoted literal, so single quotes are doubled.
                string condition = string.Format("{0}<>'{1}'", "CLASSIFICATION", EscapeSqlString(configstr));
                queryclause = String.IsNullOrEmpty(queryclause) ? condition : String.Format("({0}) AND {1}", queryclause, condition);
            }

            if (filter.Type == FilterType.Common || 
                filter.Type == FilterType.HistoricalDD ||
                filter.Type == FilterType.Listview ||
                filter.Type == FilterType.HistoricalByActivationNode ||
                filter.Type == FilterType.RealtimeByActivationNode ||
                filter.Type == FilterType.RealtimeDD)
            {
                // Don't show dd alarms
                string actionstr = (localizedDictionary != null &&
                                    localizedDictionary.ContainsKey("Action") &&
                                    !localizedDictionary["Action"].StartsWith("CS_ONLY")) ?
                                        localizedDictionary["Action"] : "Action";

                string raisedstr = (localizedDictionary != null &&
                                    localizedDictionary.ContainsKey("Raised") &&
                                    !localizedDictionary["Raised"].StartsWith("CS_ONLY")) ?
                                        localizedDictionary["Raised"] : "Raised";

                // A row is dropped only when it has both the localized Action category and the
                // localized Raised state; either one alone keeps it.
                string condition = String.Format("({0}<>'{1}' OR {2}<>'{3}')", 
                                   AlarmTable.CDBEventJournal.ToString() + ".Category", EscapeSqlString(actionstr),
                                   AlarmTable.CDBEventJournal.ToString() + ".AlarmStateDesc", EscapeSqlString(raisedstr));
                queryclause = String.IsNullOrEmpty(queryclause) ? condition : String.Format("({0}) AND {1}", queryclause, condition);
            }

            // Filter on the date if dateFilterRange > 0 
            // and filter keys are not set and the current alarm extension types are used
            if ((filter.Type == FilterType.HistoricalCurrentAlarmExt || filter.Type == FilterType.RealtimeCurrentAlarmExt ||
                 filter.Type == FilterType.HistoricalCurrentAlarmSummary) && filter.DefaultHistoricSortingTimeRange > 0 &&
                filter.Keys == null)
            {

                // When the parsed filter already limits RecordTime or EventTime, that limit is
                // left to decide the time range and no default range is added.
                if (!(usedClientFields != null &&
                    (usedClientFields.Contains(AlarmFields.RecordTime) ||
                    usedClientFields.Contains(AlarmFields.EventTime))))
                {
                    // The TimeSpan constructor's first argument is days, so the range is in days
                    // before now in UTC. Example: 2 at 12:00 UTC gives a condition on records
                    // after 12:00 two days earlier.
                    DateTime startTime = DateTime.UtcNow;
                    startTime = startTime.Subtract(new TimeSpan(filter.DefaultHistoricSortingTimeRange, hours: 0, minutes: 0, seconds: 0));
                    // Seven fraction digits keep the full DateTime precision in the ODBC {TS
                    // '...'} literal.
                    string dateFilter = startTime.ToString("yyyy-MM-dd HH:mm:ss.fffffff", CultureInfo.InvariantCulture);
                    string dateCondition = String.Format("{0} > {{TS '{1}'}}",
                                                         DataAccessFilterEngineHelper.AlarmFieldToName(AlarmFields.RecordTime),
                                                         dateFilter);
                    queryclause = !String.IsNullOrEmpty(queryclause) ? String.Format("({0}) AND {1}", queryclause, dateCondition) : dateCondition;
                }

            }
            // Filter on the date if dateFilterRange > 0 
            // and filter keys are not set and the event journal types are used
            if ((filter.Type == FilterType.Common || filter.Type == FilterType.HistoricalDD ||
                 filter.Type == FilterType.Listview || filter.Type == FilterType.HistoricalByActivationNode ||
                 filter.Type == FilterType.RealtimeByActivationNode || filter.Type == FilterType.RealtimeDD) &&
                filter.DefaultHistoricSortingTimeRange > 0 &&
                filter.Keys == null)
            {

                // Only RecordTime is checked for the event journal types.
                if (!(usedClientFields != null && usedClientFields.Contains(AlarmFields.RecordTime)))
                {
                    DateTime startTime = DateTime.UtcNow;
                    startTime = startTime.Subtract(new TimeSpan(filter.DefaultHistoricSortingTimeRange, hours: 0, minutes: 0, seconds: 0));
                    string dateFilter = startTime.ToString("yyyy-MM-dd HH:mm:ss.fffffff", CultureInfo.InvariantCulture);
                    string dateCondition = String.Format("{0} > {{TS '{1}'}}",
                                                         DataAccessFilterEngineHelper.AlarmFieldToName(AlarmFields.RecordTime),
                                                         dateFilter);
                    queryclause = !String.IsNullOrEmpty(queryclause) ? String.Format("({0}) AND {1}", queryclause, dateCondition) : dateCondition;
                }

            }
            return queryclause;
        }

        /// <summary>
        /// Creates the key filter expression for the query based on a filter.
        /// </summary>
        /// <param name="keys">The keys to be used for filtering</param>
        /// <param name="clusterName">The cluster name.</param>
        /// <param name="type">The type of the filter</param>
        /// <returns>The key filter expression of the query.</returns>
        internal string KeyFilterExpr(IEnumerable<IAlarmRow> keys, string clusterName, FilterType type)
        {
            // Returns an empty string when keys is null or no key belongs to this cluster;
            // GenerateQuery then uses the WHERE clause without a key part.
            StringBuilder builder = new StringBuilder();
            if (keys != null)
            {
                // Cluster is left out of the key columns because rows were already filtered by
                // cluster on the client.
                AlarmFields[] fields = AlarmFilterConstants.PrimaryKeysByType[type].Where(field => field != AlarmFields.Cluster).ToArray();

                // Filter the keys by the current cluster
                var rows = keys.Where(key => key.Cluster == clusterName);
                // Each key row becomes one bracketed AND group and groups are ORed, e.g. "(ID=5
                // AND TAG='A') OR (ID=7 AND TAG='B')".
                foreach (var row in rows.Select(keyRow => KeyExpr(keyRow, fields)).Where(row => !string.IsNullOrEmpty(row)))
                {
                    if (builder.Length > 0)
                    {
                        builder.Append(" OR ");
                    }
                    builder.AppendFormat("({0})", row);
                }
            }
            return builder.ToString();
        }

        /// <summary>
        /// Creates key expresion from a key row to be used as parameter of sql IN-list
        /// </summary>
        /// <param name="keyRow">The key row.</param>
        /// <param name="keyFields">The key fields.</param>
        /// <returns>the expression string.</returns>
        internal string KeyExpr(IAlarmRow keyRow, AlarmFields[] keyFields)
        {
            // Every key field must have a translation, since path.Type is read for each one.
            StringBuilder builder = new StringBuilder();
            if (keyRow != null && keyFields != null)
            {
                foreach (AlarmFields keyField in keyFields)
                {
                    if (builder.Length > 0)
                    {
                        builder.Append(" AND ");
                    }

                    DataPath path = GetDataPath(keyField);
                    // String keys are quoted with single quotes doubled; all others are read as
                    // int and written with the invariant culture.
                    bool isStringType = (path.Type == System.TypeCode.String);
                    string fmt = (isStringType ? "{0}='{1}'" : "{0}={1}");
                    string fval = (isStringType ? EscapeSqlString(keyRow.FieldValue<string>(keyField)) : keyRow.FieldValue<int>(keyField).ToString(CultureInfo.InvariantCulture));

                    builder.AppendFormat(fmt, DataAccessFilterEngineHelper.AlarmFieldToName(keyField), fval);
                }
            }
            return builder.ToString();
        }

        #endregion

        #region Private Static
        /// <summary>
        /// Builds the field-to-column map for one family of filter types. Dictionary.Add throws on
        /// a duplicate key, so each field may be mapped only once per type.
        /// </summary>
        private static Dictionary<AlarmFields, IDataPath> CreateDictionary(FilterType filterType)
        {
            Dictionary<AlarmFields, IDataPath> newTranslateField = new Dictionary<AlarmFields, IDataPath>();
            switch (filterType)
            {
                case FilterType.HistoricalCurrentAlarmExt:
                case FilterType.RealtimeCurrentAlarmExt:
                case FilterType.HistoricalCurrentAlarmSummary:
                    // For the current-alarm-extension and summary types most fields come from
                    // CDBAlarmSummary columns.
                    DataAccessQueryBuilder.AddTranslation(newTranslateField, AlarmFields.FieldNamesDisplayIndex, new DataPath(AlarmTable.CDBAlarmSummary.ToString(), "SeqNo", System.TypeCode.UInt64, false));
                    DataAccessQueryBuilder.AddTranslation(newTranslateField, AlarmFields.Id, new DataPath(AlarmTable.CDBAlarmSummary.ToString(), "Id", System.TypeCode.Int32, false));
                    DataAccessQueryBuilder.AddTranslation(newTranslateField, AlarmFields.ActivationNode, new DataPath(AlarmTable.CDBAlarmSummary.ToString(), "RecordId", System.TypeCode.String, false));
                    DataAccessQueryBuilder.AddTranslation(newTranslateField, AlarmFields.RootActivationNode, new DataPath(AlarmTable.CDBAlarmSummary.ToString(), "CustomStringField5", System.TypeCode.String, false));
                    DataAccessQueryBuilder.AddTranslation(newTranslateField, AlarmFields.Comment, new DataPath(AlarmTable.CDBAlarmSummary.ToString(), "CustomStringField3", System.TypeCode.String, false));
                    DataAccessQueryBuilder.AddTranslation(newTranslateField, AlarmFields.EventTime, new DataPath(AlarmTable.CDBAlarmSummary.ToString(), "RecordTime", System.TypeCode.DateTime, false));
                    DataAccessQueryBuilder.AddTranslation(newTranslateField, AlarmFields.ClearedTime, new DataPath(AlarmTable.CDBAlarmSummary.ToString(), "InactiveTime", System.TypeCode.DateTime, false));
                    DataAccessQueryBuilder.AddTranslation(newTranslateField, AlarmFields.AckTime, new DataPath(AlarmTable.CDBAlarmSummary.ToString(), "AckTime", System.TypeCode.DateTime, false));
                    DataAccessQueryBuilder.AddTranslation(newTranslateField, AlarmFields.DeltaTime, new DataPath(AlarmTable.CDBAlarmSummary.ToString(), "CustomNumericField13", System.TypeCode.Int64, false));
                    DataAccessQueryBuilder.AddTranslation(newTranslateField, AlarmFields.User, new DataPath(AlarmTable.CDBAlarmSummary.ToString(), "CustomStringField1", System.TypeCode.String, false));
                    // State and User both read CustomStringField1 for these types.
                    DataAccessQueryBuilder.AddTranslation(newTranslateField, AlarmFields.State, new DataPath(AlarmTable.CDBAlarmSummary.ToString(), "CustomStringField1", System.TypeCode.String, false));
                    DataAccessQueryBuilder.AddTranslation(newTranslateField, AlarmFields.Control, new DataPath(AlarmTable.CDBAlarmSummary.ToString(), "CustomStringField6", System.TypeCode.String, false));
                    DataAccessQueryBuilder.AddTranslation(newTranslateField, AlarmFields.RecordCommentID, new DataPath(AlarmTable.CDBAlarmSummary.ToString(), "CustomStringField2", System.TypeCode.String, false));
                    DataAccessQueryBuilder.AddTranslation(newTranslateField, AlarmFields.RecordComment, new DataPath(AlarmTable.CDBAlarmSummary.ToString(), "CustomStringField3", System.TypeCode.String, false));
                    DataAccessQueryBuilder.AddTranslation(newTranslateField, AlarmFields.ClientNode, new DataPath(AlarmTable.CDBAlarmSummary.ToString(), "CustomStringField4", System.TypeCode.String, false));
                    DataAccessQueryBuilder.AddTranslation(newTranslateField, AlarmFields.RecordTime, new DataPath(AlarmTable.CDBAlarmSummary.ToString(), "RecordTime", System.TypeCode.DateTime, false));
                    DataAccessQueryBuilder.AddTranslation(newTranslateField, AlarmFields.DisabledTime, new DataPath(AlarmTable.CDBAlarmSummary.ToString(), "DisabledTime", System.TypeCode.DateTime, false));
                    DataAccessQueryBuilder.AddTranslation(newTranslateField, AlarmFields.Value, new DataPath(AlarmTable.CDBAlarmSummary.ToString(), "CustomNumericField16", System.TypeCode.Single, false));
                    DataAccessQueryBuilder.AddTranslation(newTranslateField, AlarmFields.SetPoint, new DataPath(AlarmTable.CDBAlarmSummary.ToString(), "CustomNumericField17", System.TypeCode.Single, false));
                    DataAccessQueryBuilder.AddTranslation(newTranslateField, AlarmFields.StateNumeric, new DataPath(AlarmTable.CDBAlarmSummary.ToString(), "CustomNumericField7", System.TypeCode.Int16, false));
                    DataAccessQueryBuilder.AddTranslation(newTranslateField, AlarmFields.ViewSequence, new DataPath(AlarmTable.CDBAlarmSummary.ToString(), "CustomNumericField2", System.TypeCode.Byte, false));
                    DataAccessQueryBuilder.AddTranslation(newTranslateField, AlarmFields.LogicalDatatype, new DataPath(AlarmTable.CDBAlarmSummary.ToString(), "CustomNumericField3", System.TypeCode.Byte, false));
                    break;
                case FilterType.Configuration:
                    // Configuration queries read CIAlarmObject and its related tables.
                    DataAccessQueryBuilder.AddTranslation(newTranslateField, AlarmFields.Id, new DataPath(AlarmTable.CIAlarmObject.ToString(), "Id", System.TypeCode.Int32, true));
                    DataAccessQueryBuilder.AddTranslation(newTranslateField, AlarmFields.RecordTime, new DataPath(AlarmTable.CIAlarmObject.ToString(), "DisplayTime", System.TypeCode.DateTime, true));
                    DataAccessQueryBuilder.AddTranslation(newTranslateField, AlarmFields.RecordCommentID, new DataPath(AlarmTable.CIAlarmObject.ToString(), "Description", System.TypeCode.String, true));
                    DataAccessQueryBuilder.AddTranslation(newTranslateField, AlarmFields.Value, new DataPath(AlarmTable.CIAnalogAlarm.ToString(), "Value", System.TypeCode.Single, true));
                    DataAccessQueryBuilder.AddTranslation(newTranslateField, AlarmFields.SetPoint, new DataPath(AlarmTable.CIAnalogAlarm.ToString(), "SetPoint", System.TypeCode.Single, true));
                    DataAccessQueryBuilder.AddTranslation(newTranslateField, AlarmFields.Category, new DataPath(AlarmTable.CIAlarmObject.ToString(), "AlarmSource", System.TypeCode.String, true));
                    DataAccessQueryBuilder.AddTranslation(newTranslateField, AlarmFields.EventTime, new DataPath(AlarmTable.CIAlarmObject.ToString(), "OnTime", System.TypeCode.DateTime, true));
                    DataAccessQueryBuilder.AddTranslation(newTranslateField, AlarmFields.ClearedTime, new DataPath(AlarmTable.CIAlarmObject.ToString(), "OffTime", System.TypeCode.DateTime, true));
                    DataAccessQueryBuilder.AddTranslation(newTranslateField, AlarmFields.AckTime, new DataPath(AlarmTable.CIAlarmObject.ToString(), "AckTime", System.TypeCode.DateTime, true));
                    DataAccessQueryBuilder.AddTranslation(newTranslateField, AlarmFields.StateDesc, new DataPath(AlarmTable.CIMultiStateDigAlarm.ToString(), "CurrentStateDesc", System.TypeCode.String, true));
                    DataAccessQueryBuilder.AddTranslation(newTranslateField, AlarmFields.LastReportedStateDesc, new DataPath(AlarmTable.CIMultiStateDigAlarm.ToString(), "OldStateDesc", System.TypeCode.String, true));
                    DataAccessQueryBuilder.AddTranslation(newTranslateField, AlarmFields.ClearSource, new DataPath("CAlarm", "ReceiptTime", System.TypeCode.DateTime, true));
                    DataAccessQueryBuilder.AddTranslation(newTranslateField, AlarmFields.DeltaTime, new DataPath(AlarmTable.CIAlarmObject.ToString(), "DeltaTime", System.TypeCode.Int32, true));
                    DataAccessQueryBuilder.AddTranslation(newTranslateField, AlarmFields.StateNumeric, new DataPath(AlarmTable.CIAlarmObject.ToString(), "StateNumeric", System.TypeCode.Int16, false));
                    DataAccessQueryBuilder.AddTranslation(newTranslateField, AlarmFields.BitStateDesc, new DataPath(AlarmTable.DTAlarmState.ToString(), "StateDesc", System.TypeCode.String,true));
                    DataAccessQueryBuilder.AddTranslation(newTranslateField, AlarmFields.DataQuality, new DataPath(AlarmTable.CIAlarmObject.ToString(), "Quality", System.TypeCode.UInt32, false));
                    DataAccessQueryBuilder.AddTranslation(newTranslateField, AlarmFields.DisableEndTime, new DataPath(AlarmTable.CIAlarmObject.ToString(), "DisableEndTime", System.TypeCode.DateTime, false));
                    DataAccessQueryBuilder.AddTranslation(newTranslateField, AlarmFields.DisableComment, new DataPath(AlarmTable.CIAlarmObject.ToString(), "DisableComment", System.TypeCode.String, false));
                    break;
                case FilterType.Common:
                case FilterType.HistoricalCurrentAlarm:
                case FilterType.RealtimeCurrentAlarm:
                case FilterType.HistoricalDD:
                case FilterType.RealtimeDD:
                case FilterType.HistoricalByActivationNode:
                case FilterType.RealtimeByActivationNode:
                case FilterType.Listview:
                default:
                    // The event journal types, and any type not listed, read from CDBEventJournal.
                    DataAccessQueryBuilder.AddTranslation(newTranslateField, AlarmFields.Id, new DataPath(AlarmTable.CDBEventJournal.ToString(), "Id", System.TypeCode.Int32, false));
                    DataAccessQueryBuilder.AddTranslation(newTranslateField, AlarmFields.RecordTime, new DataPath(AlarmTable.CDBEventJournal.ToString(), "RecordTime", System.TypeCode.DateTime, false));
                    DataAccessQueryBuilder.AddTranslation(newTranslateField, AlarmFields.ActivationNode, new DataPath(AlarmTable.CDBEventJournal.ToString(), "RecordId", System.TypeCode.String, false));
                    DataAccessQueryBuilder.AddTranslation(newTranslateField, AlarmFields.RootActivationNode, new DataPath(AlarmTable.CDBEventJournal.ToString(), "InvariantRecordId", System.TypeCode.String, false));
                    DataAccessQueryBuilder.AddTranslation(newTranslateField, AlarmFields.ClearSource, new DataPath(AlarmTable.CDBEventJournal.ToString(), "ReceiptTime", System.TypeCode.DateTime, false));
                    DataAccessQueryBuilder.AddTranslation(newTranslateField, AlarmFields.Category, new DataPath(AlarmTable.CDBEventJournal.ToString(), "Source", System.TypeCode.String, false));
                    DataAccessQueryBuilder.AddTranslation(newTranslateField, AlarmFields.Message, new DataPath(AlarmTable.CDBEventJournal.ToString(), "Message", System.TypeCode.String, false));
                    DataAccessQueryBuilder.AddTranslation(newTranslateField, AlarmFields.RecordCommentID, new DataPath(AlarmTable.CDBEventJournal.ToString(), "CustomStringField", System.TypeCode.String, false));
                    DataAccessQueryBuilder.AddTranslation(newTranslateField, AlarmFields.User, new DataPath(AlarmTable.CDBEventJournal.ToString(), "User", System.TypeCode.String, false));
                    DataAccessQueryBuilder.AddTranslation(newTranslateField, AlarmFields.ClientNode, new DataPath(AlarmTable.CDBEventJournal.ToString(), "ClientAddressDesc", System.TypeCode.String, false));
                    DataAccessQueryBuilder.AddTranslation(newTranslateField, AlarmFields.CommentsID, new DataPath(AlarmTable.CDBEventJournal.ToString(), "CommentNo", System.TypeCode.Int32, false));
                    DataAccessQueryBuilder.AddTranslation(newTranslateField, AlarmFields.CommentSeqNumber, new DataPath(AlarmTable.CDBEventJournal.ToString(), "SeqNo", System.TypeCode.UInt64, false));
                    DataAccessQueryBuilder.AddTranslation(newTranslateField, AlarmFields.Classification, new DataPath(AlarmTable.CDBEventJournal.ToString(), "Category", System.TypeCode.String, false));
                    DataAccessQueryBuilder.AddTranslation(newTranslateField, AlarmFields.LastReportedStateDesc, new DataPath(AlarmTable.CIMultiStateDigAlarm.ToString(), "OldStateDesc", System.TypeCode.String, true));
                    DataAccessQueryBuilder.AddTranslation(newTranslateField, AlarmFields.StateDesc, new DataPath(AlarmTable.CIMultiStateDigAlarm.ToString(), "CurrentStateDesc", System.TypeCode.String, false));
                    DataAccessQueryBuilder.AddTranslation(newTranslateField, AlarmFields.StateNumeric, new DataPath(AlarmTable.CDBEventJournal.ToString(), "CustomNumericField2", System.TypeCode.Int16, false));
                    DataAccessQueryBuilder.AddTranslation(newTranslateField, AlarmFields.AdditionalStateNum, new DataPath(AlarmTable.CDBEventJournal.ToString(), "CustomNumericField2", System.TypeCode.Int16, false));
                    DataAccessQueryBuilder.AddTranslation(newTranslateField, AlarmFields.BitStateDesc, new DataPath(AlarmTable.DTAlarmState.ToString(), "StateDesc", System.TypeCode.String,true));
                    DataAccessQueryBuilder.AddTranslation(newTranslateField, AlarmFields.DataQuality, new DataPath(AlarmTable.CDBEventJournal.ToString(), "CustomNumericField3", System.TypeCode.UInt32, false));
                    break;
            }

            // Fields mapped below are shared by all types and must not repeat a field mapped in
            // the switch above, or Add throws.
            DataAccessQueryBuilder.AddTranslation(newTranslateField, AlarmFields.AcqError, new DataPath(AlarmTable.CIAlarmObject.ToString(), "AcqError", System.TypeCode.Int16, true));
            DataAccessQueryBuilder.AddTranslation(newTranslateField, AlarmFields.Historian, new DataPath(AlarmTable.CIAlarmObject.ToString(), "Historian", System.TypeCode.Boolean, true));
            DataAccessQueryBuilder.AddTranslation(newTranslateField, AlarmFields.AlarmName, new DataPath(AlarmTable.CIAlarmObject.ToString(), "DisplayName", System.TypeCode.String, true));
            DataAccessQueryBuilder.AddTranslation(newTranslateField, AlarmFields.AlarmArea, new DataPath(AlarmTable.CIAlarmObject.ToString(), "AlarmArea", System.TypeCode.Byte, true));
            DataAccessQueryBuilder.AddTranslation(newTranslateField, AlarmFields.AlarmCategory, new DataPath(AlarmTable.CIAlarmObject.ToString(), "AlarmCategory", System.TypeCode.UInt16, true));
            DataAccessQueryBuilder.AddTranslation(newTranslateField, AlarmFields.IntergralCount, new DataPath(AlarmTable.CIAlarmObject.ToString(), "Priority", System.TypeCode.Byte, true));
            DataAccessQueryBuilder.AddTranslation(newTranslateField, AlarmFields.alarmcomment, new DataPath(AlarmTable.CIAlarmObject.ToString(), "Comment", System.TypeCode.String, true));
            DataAccessQueryBuilder.AddTranslation(newTranslateField, AlarmFields.UnitOfWork, new DataPath(AlarmTable.CIAlarmObject.ToString(), "Equipment", System.TypeCode.String, true));
            DataAccessQueryBuilder.AddTranslation(newTranslateField, AlarmFields.AlarmLabel, new DataPath(AlarmTable.CIAlarmObject.ToString(), "Name", System.TypeCode.String, true));
            DataAccessQueryBuilder.AddTranslation(newTranslateField, AlarmFields.priviledge, new DataPath(AlarmTable.CIAlarmObject.ToString(), "AlarmPrivilege", System.TypeCode.Byte, true));
            DataAccessQueryBuilder.AddTranslation(newTranslateField, AlarmFields.URLdesc, new DataPath(AlarmTable.CIAlarmObject.ToString(), "HelpPage", System.TypeCode.String, true));
            DataAccessQueryBuilder.AddTranslation(newTranslateField, AlarmFields.annunciate, new DataPath(AlarmTable.CIAlarmObject.ToString(), "PagingEnabled", System.TypeCode.Boolean, true));
            DataAccessQueryBuilder.AddTranslation(newTranslateField, AlarmFields.PageChannel, new DataPath(AlarmTable.CIAlarmObject.ToString(), "PagingGroup", System.TypeCode.String, true));
            DataAccessQueryBuilder.AddTranslation(newTranslateField, AlarmFields.AlarmSource, new DataPath(AlarmTable.CIAlarmObject.ToString(), "AlarmSource", System.TypeCode.String, true));
            DataAccessQueryBuilder.AddTranslation(newTranslateField, AlarmFields.AlmNameFunctionalArea, new DataPath(AlarmTable.CIAlarmObject.ToString(), "AlarmSource", System.TypeCode.String, true));
            DataAccessQueryBuilder.AddTranslation(newTranslateField, AlarmFields.AlarmType, new DataPath(AlarmTable.CIAlarmObject.ToString(), "AlarmType", System.TypeCode.String, true));
            DataAccessQueryBuilder.AddTranslation(newTranslateField, AlarmFields.Delay, new DataPath(AlarmTable.CIAlarmObject.ToString(), "Delay", System.TypeCode.Int32, true));
            DataAccessQueryBuilder.AddTranslation(newTranslateField, AlarmFields.TypeNum, new DataPath(AlarmTable.CIAlarmObject.ToString(), "TypeNum", System.TypeCode.Int16, true));
            DataAccessQueryBuilder.AddTranslation(newTranslateField, AlarmFields.DynamicStateDesc, new DataPath(AlarmTable.DTAlarmLogState.ToString(), "StateDesc", System.TypeCode.String, true));
            DataAccessQueryBuilder.AddTranslation(newTranslateField, AlarmFields.AdditionalStateDesc, new DataPath(AlarmTable.DTAlarmSumState.ToString(), "StateDesc", System.TypeCode.String, true));
            // AdditionalStateNum is added here only for types whose switch above did not already
            // map it.
            switch (filterType)
            {
                // the event journal types already map this field in their own translation
                case FilterType.Common:
                case FilterType.HistoricalDD:
                case FilterType.Listview:
                case FilterType.HistoricalByActivationNode:
                case FilterType.RealtimeByActivationNode:
                case FilterType.RealtimeDD:
                case FilterType.None:
                    break;
                default:
                    DataAccessQueryBuilder.AddTranslation(newTranslateField, AlarmFields.AdditionalStateNum, new DataPath(AlarmTable.CDBAlarmSummary.ToString(), "CustomNumericField1", System.TypeCode.Int16, false));
                    break;
            }
            DataAccessQueryBuilder.AddTranslation(newTranslateField, AlarmFields.HighHighColor, new DataPath(AlarmTable.DTTimeQuality.ToString(), "TimeQualityDesc", System.TypeCode.String, true));
            DataAccessQueryBuilder.AddTranslation(newTranslateField, AlarmFields.HighColorA, new DataPath(AlarmTable.DTAlarmType.ToString(), "TypeDesc", System.TypeCode.String, true));
            DataAccessQueryBuilder.AddTranslation(newTranslateField, AlarmFields.IsLatched, new DataPath(AlarmTable.CIAlarmObject.ToString(), "Latched", System.TypeCode.Boolean, true)); 
            DataAccessQueryBuilder.AddTranslation(newTranslateField, AlarmFields.ShowOnActive, new DataPath(AlarmTable.CIAlarmObject.ToString(), "ShowOnActive", System.TypeCode.Boolean, true)); 
            DataAccessQueryBuilder.AddTranslation(newTranslateField, AlarmFields.ShowOnConfig, new DataPath(AlarmTable.CIAlarmObject.ToString(), "ShowOnConfig", System.TypeCode.Boolean, true)); 
            DataAccessQueryBuilder.AddTranslation(newTranslateField, AlarmFields.High, new DataPath(AlarmTable.CIAnalogAlarm.ToString(), "High", System.TypeCode.Single, true));
            DataAccessQueryBuilder.AddTranslation(newTranslateField, AlarmFields.HighHigh, new DataPath(AlarmTable.CIAnalogAlarm.ToString(), "HighHigh", System.TypeCode.Single, true));
            DataAccessQueryBuilder.AddTranslation(newTranslateField, AlarmFields.Low, new DataPath(AlarmTable.CIAnalogAlarm.ToString(), "Low", System.TypeCode.Single, true));
            DataAccessQueryBuilder.AddTranslation(newTranslateField, AlarmFields.Lowlow, new DataPath(AlarmTable.CIAnalogAlarm.ToString(), "Lowlow", System.TypeCode.Single, true));
            DataAccessQueryBuilder.AddTranslation(newTranslateField, AlarmFields.Deviation, new DataPath(AlarmTable.CIAnalogAlarm.ToString(), "Deviation", System.TypeCode.Single, true));
            DataAccessQueryBuilder.AddTranslation(newTranslateField, AlarmFields.HighDelay, new DataPath(AlarmTable.CIAnalogAlarm.ToString(), "HighDelay", System.TypeCode.Int32, true));
            DataAccessQueryBuilder.AddTranslation(newTranslateField, AlarmFields.HighHighDelay, new DataPath(AlarmTable.CIAnalogAlarm.ToString(), "HighHighDelay", System.TypeCode.Int32, true));
            DataAccessQueryBuilder.AddTranslation(newTranslateField, AlarmFields.LowDelay, new DataPath(AlarmTable.CIAnalogAlarm.ToString(), "LowDelay", System.TypeCode.Int32, true));
            DataAccessQueryBuilder.AddTranslation(newTranslateField, AlarmFields.LowLowDelay, new DataPath(AlarmTable.CIAnalogAlarm.ToString(), "LowLowDelay", System.TypeCode.Int32, true));
            DataAccessQueryBuilder.AddTranslation(newTranslateField, AlarmFields.DeviationDelay, new DataPath(AlarmTable.CIAnalogAlarm.ToString(), "DeviationDelay", System.TypeCode.Int32, true));
            DataAccessQueryBuilder.AddTranslation(newTranslateField, AlarmFields.Rate, new DataPath(AlarmTable.CIAnalogAlarm.ToString(), "Rate", System.TypeCode.Single, true));
            DataAccessQueryBuilder.AddTranslation(newTranslateField, AlarmFields.DeadBand, new DataPath(AlarmTable.CIAnalogAlarm.ToString(), "DeadBand", System.TypeCode.Single, true));
            DataAccessQueryBuilder.AddTranslation(newTranslateField, AlarmFields.Format, new DataPath(AlarmTable.CIAnalogAlarm.ToString(), "Format", System.TypeCode.Int32, true));
            DataAccessQueryBuilder.AddTranslation(newTranslateField, AlarmFields.CustomFilter0, new DataPath(AlarmTable.CIAlarmObject.ToString(), "CustomFilters[0]", System.TypeCode.String, true));
            DataAccessQueryBuilder.AddTranslation(newTranslateField, AlarmFields.CustomFilter1, new DataPath(AlarmTable.CIAlarmObject.ToString(), "CustomFilters[1]", System.TypeCode.String, true));
            DataAccessQueryBuilder.AddTranslation(newTranslateField, AlarmFields.CustomFilter2, new DataPath(AlarmTable.CIAlarmObject.ToString(), "CustomFilters[2]", System.TypeCode.String, true));
            DataAccessQueryBuilder.AddTranslation(newTranslateField, AlarmFields.CustomFilter3, new DataPath(AlarmTable.CIAlarmObject.ToString(), "CustomFilters[3]", System.TypeCode.String, true));
            DataAccessQueryBuilder.AddTranslation(newTranslateField, AlarmFields.CustomFilter4, new DataPath(AlarmTable.CIAlarmObject.ToString(), "CustomFilters[4]", System.TypeCode.String, true));
            DataAccessQueryBuilder.AddTranslation(newTranslateField, AlarmFields.CustomFilter5, new DataPath(AlarmTable.CIAlarmObject.ToString(), "CustomFilters[5]", System.TypeCode.String, true));
            DataAccessQueryBuilder.AddTranslation(newTranslateField, AlarmFields.CustomFilter6, new DataPath(AlarmTable.CIAlarmObject.ToString(), "CustomFilters[6]", System.TypeCode.String, true));
            DataAccessQueryBuilder.AddTranslation(newTranslateField, AlarmFields.CustomFilter7, new DataPath(AlarmTable.CIAlarmObject.ToString(), "CustomFilters[7]", System.TypeCode.String, true));
            DataAccessQueryBuilder.AddTranslation(newTranslateField, AlarmFields.SuppresionLevel, new DataPath(AlarmTable.CIMultiStateDigAlarm.ToString(), "SuppressionLevel", System.TypeCode.Byte, true));
            DataAccessQueryBuilder.AddTranslation(newTranslateField, AlarmFields.SuppresionGroup, new DataPath(AlarmTable.CIMultiStateDigAlarm.ToString(), "SuppressionGroup", System.TypeCode.UInt16, true));
            DataAccessQueryBuilder.AddTranslation(newTranslateField, AlarmFields.statedesc0, new DataPath(AlarmTable.CIMultiStateDigAlarm.ToString(), "StateDescriptions[0]", System.TypeCode.String, true));
            DataAccessQueryBuilder.AddTranslation(newTranslateField, AlarmFields.statedesc1, new DataPath(AlarmTable.CIMultiStateDigAlarm.ToString(), "StateDescriptions[1]", System.TypeCode.String, true));
            DataAccessQueryBuilder.AddTranslation(newTranslateField, AlarmFields.statedesc2, new DataPath(AlarmTable.CIMultiStateDigAlarm.ToString(), "StateDescriptions[2]", System.TypeCode.String, true));
            DataAccessQueryBuilder.AddTranslation(newTranslateField, AlarmFields.statedesc3, new DataPath(AlarmTable.CIMultiStateDigAlarm.ToString(), "StateDescriptions[3]", System.TypeCode.String, true));
            DataAccessQueryBuilder.AddTranslation(newTranslateField, AlarmFields.statedesc4, new DataPath(AlarmTable.CIMultiStateDigAlarm.ToString(), "StateDescriptions[4]", System.TypeCode.String, true));
            DataAccessQueryBuilder.AddTranslation(newTranslateField, AlarmFields.statedesc5, new DataPath(AlarmTable.CIMultiStateDigAlarm.ToString(), "StateDescriptions[5]", System.TypeCode.String, true));
            DataAccessQueryBuilder.AddTranslation(newTranslateField, AlarmFields.statedesc6, new DataPath(AlarmTable.CIMultiStateDigAlarm.ToString(), "StateDescriptions[6]", System.TypeCode.String, true));
            DataAccessQueryBuilder.AddTranslation(newTranslateField, AlarmFields.statedesc7, new DataPath(AlarmTable.CIMultiStateDigAlarm.ToString(), "StateDescriptions[7]", System.TypeCode.String, true));
            DataAccessQueryBuilder.AddTranslation(newTranslateField, AlarmFields.DynamicOldStateNum, new DataPath(AlarmTable.CIMultiStateDigAlarm.ToString(), "OldStateNumeric", System.TypeCode.Int16, false));
            // Fields with an empty table are not read from a column; SelectField builds them as
            // expressions or FormatTable fills them.
            DataAccessQueryBuilder.AddTranslation(newTranslateField, AlarmFields.Cluster, new DataPath("", "CLUSTER", System.TypeCode.String, false));
            DataAccessQueryBuilder.AddTranslation(newTranslateField, AlarmFields.Active, new DataPath("", "ACTIVE", System.TypeCode.Boolean, false));
            DataAccessQueryBuilder.AddTranslation(newTranslateField, AlarmFields.Acknowledged, new DataPath("", "ACKNOWLEDGED", System.TypeCode.Boolean, false));
            DataAccessQueryBuilder.AddTranslation(newTranslateField, AlarmFields.Disabled, new DataPath("", "DISABLED", System.TypeCode.Boolean, false));
            DataAccessQueryBuilder.AddTranslation(newTranslateField, AlarmFields.StateBits, new DataPath("", "STATEBITS", System.TypeCode.Int16, false));
            return newTranslateField;
        }
        private static void AddTranslation(Dictionary<AlarmFields, IDataPath> translateDictionary, AlarmFields fieldname, DataPath path)
        {
            // Throws ArgumentException if the field is already present.
            translateDictionary.Add(fieldname, path);
        }

        /// <summary>
        /// Table used when no field or condition required one.
        /// </summary>
        private static string DefaultTable(FilterType filter)
        {
            string table = null;
            switch (filter)
            {
                case FilterType.Common:
                case FilterType.HistoricalDD:
                case FilterType.Listview:
                case FilterType.HistoricalByActivationNode:
                case FilterType.RealtimeByActivationNode:
                case FilterType.RealtimeDD:
                    table = AlarmTable.CDBEventJournal.ToString();
                    break;
                case FilterType.HistoricalCurrentAlarmExt:
                case FilterType.RealtimeCurrentAlarmExt:
                case FilterType.HistoricalCurrentAlarmSummary:
                    table = AlarmTable.CDBAlarmSummary.ToString();
                    break;
                default:
                    table = AlarmTable.CIAlarmObject.ToString();
                    break;
            }
            return table;
        }

        /// <summary>
        /// Doubles single quotes so a value can be placed inside a quoted SQL string literal.
        /// </summary>
        /// <param name="value">The value to escape.</param>
        /// <returns>The escaped value.</returns>
        private static string EscapeSqlString(string value)
        {
            // Null passes through unchanged. Example: O'Brien becomes O''Brien.
            return value == null ? null : value.Replace("'", "''");
        }

        #endregion

        #region Constraint Substitution

        /// <summary>
        /// Substitutes all instances of marker $n$ with constraint[n] in the the passed string. Where the
        /// constraint n is not defined, the string is left unmodified.
        /// </summary>
        /// <param name="where">String to substitute markers in.</param>
        /// <param name="constraints">Variable number of constraints.</param>
        /// <returns>String modified string.</returns>
        static string SubstituteConstraints(string where, params string[] constraints)
        {
            // Returns null or empty input unchanged.
            if (String.IsNullOrEmpty(where))
            {
                return where;
            }

            StringBuilder result = new StringBuilder();

            int position = 0;
            int marker;
            // Markers are searched in order from the last match, so $0$ must come before $1$ and
            // so on; each marker is replaced once, and a missing marker does not stop the search
            // for the next one.
            for (int n = 0; position < where.Length && n < constraints.Length; n++)
            {
                // Example: "A=$0$ AND B=$1$" with constraints "1" and "2" gives "A=1 AND B=2".
                string search = '$' + n.ToString() + '$';

                marker = where.IndexOf(search, position);
                if (marker >= 0)
                {
                    result.Append(where.Substring(position, marker - position) + constraints[n]);
                    position = marker + search.Length;
                }
            }

            // Copies the rest of the string after the last replaced marker.
            result.Append(where.Substring(position));
            return result.ToString();
        }

        #endregion

        #region SELECT Field

        /// <summary>
        /// Create a SELECT expression that creates the Active flag
        /// </summary>
        /// <param name="tables">The INOUT list of tables used in queries</param>
        /// <param name="type">filter type value</param>
        /// <returns></returns>
        private List<Tuple<string, string>> SelectFieldActive(List<string> tables, FilterType type)
        {
            // Active is true when the low 4 bits are 1 or at least 8, or when the 2048 bit is set.
            string tablename = null, numericFieldName = null, expResult = null;
            switch (type)
            {
                case FilterType.HistoricalCurrentAlarmExt:
                case FilterType.RealtimeCurrentAlarmExt:
                case FilterType.HistoricalCurrentAlarmSummary:
                    numericFieldName = AlarmTable.CDBAlarmSummary.ToString() + ".CustomNumericField7";
                    tablename = AlarmTable.CDBAlarmSummary.ToString();
                    break;
                case FilterType.Common:
                case FilterType.HistoricalDD:
                case FilterType.Listview:
                case FilterType.HistoricalByActivationNode:
                case FilterType.RealtimeByActivationNode:
                case FilterType.RealtimeDD:
                    numericFieldName = AlarmTable.CDBEventJournal.ToString() + ".CustomNumericField2";
                    tablename = AlarmTable.CDBEventJournal.ToString();
                    break;
                default:
                    numericFieldName = AlarmTable.CIAlarmObject.ToString() + ".StateNumeric";
                    tablename = AlarmTable.CIAlarmObject.ToString();
                    break;
                    
            }
            // Example: 2049 has MOD(2049,16)=1, so it is active; 256 has low bits 0 and no 2048
            // bit, so it is not.
            expResult = "(" + "CASE" + " WHEN MOD(" + numericFieldName + ", 16)=" + ((int)StateNumericValue.DigOn).ToString(CultureInfo.InvariantCulture)
                                + " OR MOD(" + numericFieldName + ", 16)>=" + ((int)StateNumericValue.AnaOnFirst).ToString(CultureInfo.InvariantCulture)
                                + " OR MOD(" + numericFieldName + "/" + ((int)StateNumericValue.MultiDigOn).ToString(CultureInfo.InvariantCulture) + ", 2)=1"
                        + " THEN TRUE ELSE FALSE END" + ")";

            // The Active column is computed in SQL from the state value of the table chosen above,
            // and that table is added to the query.
            return SelectExpression(expResult, new DataPath(string.Empty, "ACTIVE", System.TypeCode.Boolean, false), AlarmFields.Active, new string[] { tablename }, tables, false);
        }

        /// <summary>
        /// Create a SELECT expression that create the Acknowledged flag
        /// </summary>
        /// <param name="tables">The INOUT list of tables used in queries</param>
        /// <param name="type">filter type value</param>
        /// <returns></returns>
        private List<Tuple<string, string>> SelectFieldAcknowledged(List<string> tables, FilterType type)
        {
            string numericFieldName = null, tablename = null, expresion= null;
            switch (type)
            {
                case FilterType.HistoricalCurrentAlarmExt:
                case FilterType.RealtimeCurrentAlarmExt:
                case FilterType.HistoricalCurrentAlarmSummary:
                    numericFieldName = AlarmTable.CDBAlarmSummary.ToString() + ".CustomNumericField7";
                    tablename = AlarmTable.CDBAlarmSummary.ToString();
                    // The 256 bit marks unacknowledged. Example: 265/256=1, MOD(1,2)=1, so
                    // Acknowledged is false.
                    expresion = "(" + "CASE" + " WHEN MOD(" + numericFieldName + "/" + ((int)StateNumericValue.Unack).ToString(CultureInfo.InvariantCulture)
                                                            + ", 2)=1" + " THEN false ELSE true END)";
                    break;
                case FilterType.Common:
                case FilterType.HistoricalDD:
                case FilterType.Listview:
                case FilterType.HistoricalByActivationNode:
                case FilterType.RealtimeByActivationNode:
                case FilterType.RealtimeDD:
                    numericFieldName = AlarmTable.CDBEventJournal.ToString() + ".CustomNumericField2";
                    tablename = AlarmTable.CDBEventJournal.ToString();
                    // Event journal rows with a state value of 0 also count as not acknowledged.
                    expresion = "(" + "CASE" + " WHEN MOD(" + numericFieldName + "/" + ((int)StateNumericValue.Unack).ToString(CultureInfo.InvariantCulture)
                                                            + ", 2)=1" + " OR " + numericFieldName + "=0" + " THEN false" + " ELSE true END)";
                    break;
                default:
                    numericFieldName = AlarmTable.CIAlarmObject.ToString() + ".StateNumeric";
                    tablename = AlarmTable.CIAlarmObject.ToString();
                    expresion = "(" + "CASE" + " WHEN MOD(" + numericFieldName + "/" + ((int)StateNumericValue.Unack).ToString(CultureInfo.InvariantCulture)
                            + ", 2)=1" + " THEN false ELSE true END)";
                    break;
            }

            return SelectExpression(expresion, new DataPath(string.Empty, "ACKNOWLEDGED", System.TypeCode.Boolean, false), AlarmFields.Acknowledged, new string[] { tablename }, tables, false);
        }

        /// <summary>
        /// Create a SELECT experssion that creates the Disabled flag
        /// </summary>
        /// <param name="tables">The INOUT list of tables used in queries</param>
        /// <param name="type">filter type value</param>
        /// <returns></returns>
        private List<Tuple<string, string>> SelectFieldDisabled(List<string> tables, FilterType type)
        {
            string numericFieldName = null;
            string tablename = null;
            string expresion = null;
            switch (type)
            {
                case FilterType.HistoricalCurrentAlarmExt:
                case FilterType.RealtimeCurrentAlarmExt:
                case FilterType.HistoricalCurrentAlarmSummary:
                    numericFieldName = AlarmTable.CDBAlarmSummary.ToString() + ".CustomNumericField7";
                    tablename = AlarmTable.CDBAlarmSummary.ToString();
                    // The 512 bit read as a boolean. Example: 768/512=1, so Disabled is true;
                    // 256/512=0, so false.
                    expresion = "CAST (" + "Mod(" + numericFieldName + "/" + ((int)StateNumericValue.Disabled).ToString(CultureInfo.InvariantCulture) +
                                         ", " + 2.ToString(CultureInfo.InvariantCulture) + ") AS BOOL)";

                    break;
                case FilterType.Common:
                case FilterType.HistoricalDD:
                case FilterType.Listview:
                case FilterType.HistoricalByActivationNode:
                case FilterType.RealtimeByActivationNode:
                case FilterType.RealtimeDD:
                    numericFieldName = AlarmTable.CDBEventJournal.ToString() + ".CustomNumericField2";
                    tablename = AlarmTable.CDBEventJournal.ToString();
                    expresion = "CAST (" + "Mod(" + numericFieldName + "/" + ((int)StateNumericValue.Disabled).ToString(CultureInfo.InvariantCulture) +
                                         ", " + 2.ToString(CultureInfo.InvariantCulture) + ") AS BOOL)";
                    break;
                default:
                    numericFieldName = AlarmTable.CIAlarmObject.ToString() + ".StateNumeric";
                    tablename = AlarmTable.CIAlarmObject.ToString();
                    expresion = "CAST (" + "Mod(" + numericFieldName + "/" + ((int)StateNumericValue.Disabled).ToString(CultureInfo.InvariantCulture) +
                                         ", " + 2.ToString(CultureInfo.InvariantCulture) + ") AS BOOL)";
                    break;
            }
            return SelectExpression(expresion,
                                    new DataPath(string.Empty, "DISABLED", System.TypeCode.Boolean, false), AlarmFields.Disabled, new string[] { tablename }, tables, false);
        }

        private List<Tuple<string, string>> SelectFieldStateBits(List<string> tables, FilterType type)
        {
            string numericFieldName = null;
            string tablename = null;
            switch (type)
            {
                case FilterType.HistoricalCurrentAlarmExt:
                case FilterType.RealtimeCurrentAlarmExt:
                case FilterType.HistoricalCurrentAlarmSummary:
                    numericFieldName = AlarmTable.CDBAlarmSummary.ToString() + ".CustomNumericField7";
                    tablename = AlarmTable.CDBAlarmSummary.ToString();
                    break;
                case FilterType.Common:
                case FilterType.HistoricalDD:
                case FilterType.Listview:
                case FilterType.HistoricalByActivationNode:
                case FilterType.RealtimeByActivationNode:
                case FilterType.RealtimeDD:
                    numericFieldName = AlarmTable.CDBEventJournal.ToString() + ".CustomNumericField2";
                    tablename = AlarmTable.CDBEventJournal.ToString();
                    break;
                default:
                    numericFieldName = AlarmTable.CIAlarmObject.ToString() + ".StateNumeric";
                    tablename = AlarmTable.CIAlarmObject.ToString();
                    break;

            }
            // The low 4 bits of the state value. Example: 265 gives 9.
            return SelectExpression("MOD(" + numericFieldName + ", " + 16.ToString(CultureInfo.InvariantCulture) + ")",
                                    new DataPath(string.Empty, "STATEBITS", System.TypeCode.Int16, false), AlarmFields.StateBits, new string[] { tablename }, tables, false);
        }

        /// <summary>
        /// Create a SELECT experssion that creates user event fields
        /// </summary>
        /// <param name="tables">The INOUT list of tables used in queries</param>
        /// <param name="cifield">The field to create a select expression for</param>
        /// <param name="type">filter type value</param>
        /// <returns></returns>
        private List<Tuple<string, string>> SelectFieldUserEvent(List<string> tables, FilterType type, AlarmFields cifield)
        {
            string value = String.Empty;
            // Builds a fresh map for the type on each call, independent of the map chosen in
            // Initialize.
            Dictionary<AlarmFields, IDataPath> translatefield = CreateDictionary(type);

            switch (cifield)
            {
                case AlarmFields.AlarmArea:
                    // User Event area should equal 0.
                    value = "0";
                    break;
                case AlarmFields.AlarmCategory:
                    // User Event category should equal 254.
                    value = "254";
                    break;
                case AlarmFields.TypeNum:
                    // User Event type number should equal 5.
                    value = "5";
                    break;
                case AlarmFields.AlarmType:
                    // User Event type should equal "User Event".
                    value = "'User Event'";
                    break;
            }

            // Rows whose Id is -255 get the fixed user-event value; other rows keep the column
            // value. The tables of the Id and of the field are added by this call.
            return SelectExpression("(CASE WHEN " + translatefield[AlarmFields.Id].Name + "=" + (-255).ToString(CultureInfo.InvariantCulture) +
                " THEN " + value + " ELSE " + translatefield[cifield].Name +
                " END)", translatefield[cifield] as DataPath, cifield,
                ((DataPath)translatefield[AlarmFields.Id]).CSTableNames.Concat(((DataPath)translatefield[cifield]).CSTableNames).ToList(), tables, false);
        }

        private List<Tuple<string, string>> SelectFieldStateDesc(List<string> tables, FilterType type, bool isOrderedBy)
        {
            string numericFieldName = null;
            string tablename = null;

            switch (type)
            {
                case FilterType.HistoricalCurrentAlarmExt:
                case FilterType.RealtimeCurrentAlarmExt:
                case FilterType.HistoricalCurrentAlarmSummary:
                    numericFieldName = AlarmTable.CDBAlarmSummary.ToString() + ".CustomNumericField7";
                    tablename = AlarmTable.CDBAlarmSummary.ToString();
                    break;
                default:
                    return null;
            }

            // The low 4 bits pick an entry of StateDescriptions when below 8; otherwise the result
            // is NULL. Example: 19 gives MOD(19,16)=3, so StateDescriptions[3].
            return SelectExpression(String.Format("(CASE WHEN MOD({0}, {1}) < {2} THEN {3}[MOD({0}, {1})] END)",
                                 numericFieldName, 16.ToString(CultureInfo.InvariantCulture), 8.ToString(CultureInfo.InvariantCulture),
                                 AlarmTable.CIMultiStateDigAlarm.ToString() + ".StateDescriptions"),
                                 new DataPath(string.Empty, "STATEDESC", System.TypeCode.String, false),
                                 AlarmFields.StateDesc,
                                 new string[] { tablename, AlarmTable.CIAlarmObject.ToString(), AlarmTable.CIMultiStateDigAlarm.ToString() },
                                 tables, isOrderedBy);
        }
        /// <summary>
        /// Select a field and add it to the query. Typically forms a table, field name tuple.
        /// </summary>
        /// <param name="field">The data path of the field.</param>
        /// <param name="name">The CI field being selected.</param>
        /// <param name="tables">The INOUT list of tables used in queries</param>
        /// <param name="cluster">The name of the cluster this query is for.</param>
        /// <param name="isOrderedBy">Whether the field is used by the order by clause.</param>
        /// <returns>A list of tuples containing the source expression and the destination field name.</returns>
        private List<Tuple<string, string>> SelectField(DataPath field, AlarmFields name, List<string> tables, string cluster, bool isOrderedBy)
        {
            List<Tuple<string, string>> queryFields = new List<Tuple<string, string>>();
            if (field != null)
            {
                int i = 0;
                if (IsFieldSelected(name) == false)
                {
                    // A path spanning several tables produces one column per table; the first
                    // keeps the plain alias and later ones get 1, 2, ... which FormatTable
                    // removes.
                    foreach (string table in field.CSTableNames)
                    {
                        string target = table + "." + field.CSFieldName;
                        string iDataPathInfo = DataAccessFilterEngineHelper.AlarmFieldToName(name) + ((i > 0) ? i.ToString(CultureInfo.InvariantCulture) : null);
                        queryFields.Add(Tuple.Create(target, iDataPathInfo));
                        // For target fields that are TypeCode.String, we need to add an extra UPPER()-fielded version to be used in ordering.
                        if (isOrderedBy && field.Type == TypeCode.String)
                        {
                            // The upper-case copy is what the ORDER BY refers to, using the same
                            // alias with the "_upper" suffix.
                            queryFields.Add(Tuple.Create(SqlUpper + "(" + target + ")", FieldNameToUpperAlias(iDataPathInfo)));
                        }

                        if (tables.Find(delegate(string s) { return s == table; }) == null)
                        {
                            tables.Add(table);
                        }

                        i++;
                    }
                    // A copy is stored so the prefix set for AlmNameFunctionalArea does not change
                    // the shared translation entry.
                    DataPath defaultpath = field.Clone();
                    if (name == AlarmFields.AlmNameFunctionalArea)
                    {
                        // FormatRowValues puts this prefix, e.g. the cluster name and a dot,
                        // before non-blank values.
                        defaultpath.Prefix = cluster + ".";
                    }
                    AddField(defaultpath, name);
                }
            }
            return queryFields;
        }

        /// <summary>
        /// Creates an SQL SELECT field expression from an arbitrary SQL expression and field enum.
        /// </summary>
        /// <param name="sqlExpression">Expression to place into the SELECT clause e.g. CASE WHEN... END.</param>
        /// <param name="field">Field to map SELECT query onto.</param>
        /// <param name="name">Name of the CI select field</param>
        /// <param name="tablesInExpr">The table(s) in the sqlExpression to add to the tables list</param>
        /// <param name="tables">List of tables in query.</param>
        /// <param name="isOrderedBy">Whether the field is used by the order by clause.</param>
        /// <returns>SQL SELECT field expression.</returns>
        private List<Tuple<string, string>> SelectExpression(string sqlExpression, DataPath field, AlarmFields name, IEnumerable<string> tablesInExpr = null, List<string> tables = null, bool isOrderedBy = false)
        {
            List<Tuple<string, string>> queryFields = new List<Tuple<string, string>>();
            // Returns null, not an empty list, when the expression is blank, the path is null or
            // the field is already selected.
            if (string.IsNullOrWhiteSpace(sqlExpression) || field == null || IsFieldSelected(name))
            {
                return null;
            }

            // Recorded before the tuples are returned, so a second request for the same field in
            // this query returns null.
            AddField(field, name);

            string alarmFieldToName = DataAccessFilterEngineHelper.AlarmFieldToName(name);
            // For target fields that are TypeCode.String, we need to add an extra UPPER()-fielded version to be used in ordering.
            if (isOrderedBy && field.Type == TypeCode.String)
            {
                // The upper-case copy comes first in the list, before the plain column.
                queryFields.Add(Tuple.Create(SqlUpper + "(" + sqlExpression + ")", FieldNameToUpperAlias(alarmFieldToName)));
            }

			if (tablesInExpr != null)
			{
                foreach (string table in tablesInExpr)
                {
                    // The expression's tables are added so the FROM clause joins them.
                    if (tables.Find(delegate(string s) { return s == table; }) == null)
                    {
                        tables.Add(table);
                    }
                }
			}
            queryFields.Add(Tuple.Create(sqlExpression, alarmFieldToName));
            return queryFields;
        }

        /// <summary>
        /// Registers a field as selected together with its data path
        /// </summary>
        /// <param name="select">The DataPath to be reused for select field expression creation</param>
        /// <param name="field">CI Field name</param>
        private void AddField(DataPath select, AlarmFields field)
        {
            // A field is recorded once; later calls for the same field keep the first path.
            if (IsFieldSelected(field) == false)
            {
                SelectedFields.Add(field, select);
            }
        }

        /// <summary>
        /// Determines whether a field has already been selected for the query.
        /// </summary>
        /// <param name="fieldname">The name of the field to look for.</param>
        /// <returns>True if the field has been selected, otherwise false.</returns>
        private bool IsFieldSelected(AlarmFields fieldname)
        {
            IDataPath selectinfo = null;
            if(SelectedFields != null)
            {
                SelectedFields.TryGetValue(fieldname, out selectinfo);
            }
            // A field is counted as selected only when it has a non-null path.
            return (selectinfo != null);
        }

        /// <summary>
        /// Checks whether a field is from the database or taken from elsewhere
        /// </summary>
        /// <param name="field">The field which will be checked</param>
        /// <returns>true if the field comes from a tabel, false otherwise</returns>
        private bool IsDatabaseField(AlarmFields field)
        {
            // Fields such as Active or Cluster have no table and count as non-database fields.
            DataPath path = GetDataPath(field);
            return (path != null && path.HasTable);
        }

        /// <summary>
        /// Resets the query builder so it can be used for another query.
        /// </summary>
        private void Reset()
        {
            SelectedFields.Clear();
            SelectedTables.Clear();
        }

        #endregion

        #region FormatTable

        /// <summary>
        /// Formats a row so all columns have the proper values.
        /// </summary>
        /// <param name="row">The row to format.</param>
        internal void FormatRowValues(DataRow row)
        {
            // Make sure the row isn't null
            if (row != null && row.Table != null)
            {
                // Set the cluster value
                row["CLUSTER"] = ClusterName;

                // Go through all the columns and update the ones that need it
                foreach (var item in SelectedFields)
                {
                    // The column name comes from the field, matching the alias used in the select
                    // list.
                    string colname = DataAccessFilterEngineHelper.AlarmFieldToName(item.Key); 
                    DataPath info = item.Value as DataPath;

                    if(info != null)
                    {
                        switch (info.Type)
                        {
                            case System.TypeCode.DateTime:
                                // DBNull and dates before 1970-01-01 are both replaced with that
                                // date.
                                if (row[colname] == System.DBNull.Value || row.Field<DateTime>(colname) < DataAccessQueryBuilder.Epoch)
                                {
                                    row[colname] = DataAccessQueryBuilder.Epoch;
                                }
                                break;
                            case System.TypeCode.String:
                                // Action prefix
                                if (string.IsNullOrEmpty(info.Prefix) == false)
                                {
                                    string val = row.Field<String>(colname);
                                    // Blank values are left as they are, without the prefix.
                                    if (string.IsNullOrWhiteSpace(val) == false)
                                    {
                                        val = info.Prefix + val;
                                        row[colname] = val;
                                    }
                                }
                                break;
                        }
                    }
                }
            }
        }
        #endregion

        #region Boolean Parser
        /// <summary>
        /// Lowest date kept in returned rows; earlier or missing values are replaced with it.
        /// </summary>
        private static readonly DateTime Epoch = new System.DateTime(1970, 1, 1);

        //The custom dictionary
        protected static readonly Dictionary<AlarmFields, IDataPath> TranslateSoeField = DataAccessQueryBuilder.CreateDictionary(FilterType.Common);
        /// <summary>
        /// Static fields initialise in the order written, so each map must come before the parser
        /// built from it.
        /// </summary>
        private static readonly IDataParser ParseSoe = new DataAccessFilterParser(DataAccessQueryBuilder.TranslateSoeField, AlarmFields.AlarmSource);

        private static readonly Dictionary<AlarmFields, IDataPath> TranslateConfigField = DataAccessQueryBuilder.CreateDictionary(FilterType.Configuration);
        private static readonly IDataParser ParseConfig = new DataAccessFilterParser(DataAccessQueryBuilder.TranslateConfigField, AlarmFields.AlarmSource);

        protected static readonly Dictionary<AlarmFields, IDataPath> TranslateCaeField = DataAccessQueryBuilder.CreateDictionary(FilterType.HistoricalCurrentAlarmExt);
        private static readonly IDataParser ParseCae = new DataAccessFilterParser(DataAccessQueryBuilder.TranslateCaeField, AlarmFields.AlarmSource);
        #endregion
    }
}
