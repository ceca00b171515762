namespace JaldeMex.AlmCommon
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Linq;
    using System.Text;
    using System.Text.RegularExpressions;
    using Torleren.Platform.Tasks;

    /// <summary>
    /// Field sets and codes of the alarm model.
    /// </summary>
    public static class AlarmFilterConstants
    {
        private static readonly AlarmFields[] DefaultKeys = { AlarmFields.Cluster, AlarmFields.Id };

        /// <summary>The fields that identify a row of each filter type (cluster and record number).</summary>
        public static readonly IDictionary<FilterType, AlarmFields[]> PrimaryKeysByType =
            Enum.GetValues(typeof(FilterType)).Cast<FilterType>().Distinct().ToDictionary(type => type, type => DefaultKeys);

        /// <summary>The fields an alarm query selects when none are named.</summary>
        public const string AlarmDefaultFields = "CLUSTER,RECNO,RECORDTIME,ALARMLABEL,ALARMNAME,STATENUMERIC";

        /// <summary>Every field of the alarm model with the type of its values.</summary>
        public static readonly IDictionary<AlarmFields, FieldTypeInfo> AlarmModelFieldsTypes =
            Enum.GetValues(typeof(AlarmFields)).Cast<AlarmFields>().Distinct().ToDictionary(field => field, field => new FieldTypeInfo(FieldType(field)));

        private static Type FieldType(AlarmFields field)
        {
            string name = field.ToString();
            if (name.EndsWith("Time", StringComparison.Ordinal) || field == AlarmFields.Date || field == AlarmFields.SYSTIME || field == AlarmFields.TimeStamp)
            {
                return typeof(DateTime);
            }
            if (field == AlarmFields.Id || field == AlarmFields.StateNumeric || field == AlarmFields.Priority || field == AlarmFields.CommentsID)
            {
                return typeof(int);
            }
            return typeof(string);
        }

        /// <summary>
        /// The logged state of a state code: bit 3 set marks an acknowledge record, else an alarm transition.
        /// </summary>
        public static LogStateType GetLogStateType(int stateNumeric)
        {
            return (stateNumeric & 0x08) != 0 ? LogStateType.Acknowledge : LogStateType.Alarm;
        }
    }

    /// <summary>The value type of a model field.</summary>
    public class FieldTypeInfo
    {
        public FieldTypeInfo(Type type)
        {
            Type = type;
        }

        public Type Type { get; private set; }

        public TypeCode TypeCode
        {
            get { return Type.GetTypeCode(Type); }
        }
    }

    /// <summary>
    /// The cached rows of a data access: a list of rows kept in the filter's sort order.
    /// </summary>
    public static class DataAccessCacheHelper
    {
        private static readonly AlarmFields[] TimeFields = { AlarmFields.RecordTime, AlarmFields.EventTime, AlarmFields.SYSTIME };

        /// <summary>The table a query of this type loads into; it starts with the key columns.</summary>
        public static DataTable CreateCacheTable(FilterType type)
        {
            var table = new DataTable(type.ToString());
            table.Columns.Add("CLUSTER", typeof(string));
            table.Columns.Add("RECNO", typeof(int));
            return table;
        }

        /// <summary>Newest rows come first when the first sort key is a time sorted descending.</summary>
        public static bool IsNewestAtFront(List<KeyValuePair<AlarmFields, SortingDirection>> orderbyKeys)
        {
            return orderbyKeys != null && orderbyKeys.Count > 0 && TimeFields.Contains(orderbyKeys[0].Key) &&
                   orderbyKeys[0].Value == SortingDirection.Descending;
        }

        public static void AddToCachedTableStartAtBack(List<IAlarmRow> data, IEnumerable<IAlarmRow> rows, List<KeyValuePair<AlarmFields, SortingDirection>> orderbyKeys,
                                                       CacheInsertPositions positions)
        {
            data.AddRange(rows ?? Enumerable.Empty<IAlarmRow>());
        }

        public static void AddToCachedTableStartAtFront(List<IAlarmRow> data, IEnumerable<IAlarmRow> rows, List<KeyValuePair<AlarmFields, SortingDirection>> orderbyKeys,
                                                        CacheInsertPositions positions)
        {
            data.InsertRange(0, rows ?? Enumerable.Empty<IAlarmRow>());
        }

        /// <summary>
        /// Replaces the cached rows that the updates name (same cluster and record), adds the new ones
        /// and sorts; true when the cache changed.
        /// </summary>
        public static bool UpdateCachedTable(List<IAlarmRow> data, IEnumerable<IAlarmRow> updatedRows, List<KeyValuePair<AlarmFields, SortingDirection>> orderbyKeys,
                                             FilterType type, bool isNewestAtFront)
        {
            bool changed = false;
            foreach (IAlarmRow row in updatedRows ?? Enumerable.Empty<IAlarmRow>())
            {
                int index = data.FindIndex(r => SameRecord(r, row));
                if (index >= 0)
                {
                    data[index] = row;
                }
                else
                {
                    data.Add(row);
                }
                changed = true;
            }
            if (changed && orderbyKeys != null)
            {
                var sorted = data.OrderBy(r => r, Comparer<IAlarmRow>.Create((x, y) => DataAccessFilterEngineHelper.CompareDataRows(x, y, orderbyKeys, null))).ToList();
                data.Clear();
                data.AddRange(sorted);
            }
            return changed;
        }

        /// <summary>
        /// Merges rows into the cache at their sorted places (new rows at the front or back when the
        /// cache is unsorted), replacing rows of the same record.
        /// </summary>
        public static void MergeToCachedTable(List<IAlarmRow> data, IEnumerable<IAlarmRow> rows, List<KeyValuePair<AlarmFields, SortingDirection>> orderbyKeys,
                                              FilterType type, bool isNewestAtFront, CacheInsertPositions positions, bool checkArea)
        {
            foreach (IAlarmRow row in rows ?? Enumerable.Empty<IAlarmRow>())
            {
                data.RemoveAll(r => SameRecord(r, row));
                int index;
                if (orderbyKeys != null && orderbyKeys.Count > 0)
                {
                    index = data.FindIndex(r => DataAccessFilterEngineHelper.CompareDataRows(row, r, orderbyKeys, null) < 0);
                    index = index < 0 ? data.Count : index;
                }
                else
                {
                    index = isNewestAtFront ? 0 : data.Count;
                }
                data.Insert(index, row);
            }
        }

        private static bool SameRecord(IAlarmRow x, IAlarmRow y)
        {
            return x.RecNo == y.RecNo && string.Equals(x.Cluster, y.Cluster, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>Compares rows by record for the set operations of a data access.</summary>
    public static class AlarmRowComparerFactory
    {
        public static IEqualityComparer<IAlarmRow> CreateComparer(FilterType type)
        {
            return new RecordComparer();
        }

        private sealed class RecordComparer : IEqualityComparer<IAlarmRow>
        {
            public bool Equals(IAlarmRow x, IAlarmRow y)
            {
                return ReferenceEquals(x, y) || (x != null && y != null && x.RecNo == y.RecNo && string.Equals(x.Cluster, y.Cluster, StringComparison.OrdinalIgnoreCase));
            }

            public int GetHashCode(IAlarmRow row)
            {
                return row.RecNo ^ StringComparer.OrdinalIgnoreCase.GetHashCode(row.Cluster ?? string.Empty);
            }
        }
    }

    /// <summary>Keeps the rows of one equipment (its name or the ones below it).</summary>
    public class AlarmRowPrefilter : IAlarmRowPrefilter
    {
        private readonly string _equipment;

        private AlarmRowPrefilter(string equipment)
        {
            _equipment = equipment;
        }

        /// <summary>No prefilter (null) for an empty equipment.</summary>
        public static IAlarmRowPrefilter Create(string equipment)
        {
            return string.IsNullOrEmpty(equipment) ? null : new AlarmRowPrefilter(equipment);
        }

        public bool Matches(IAlarmRow row)
        {
            string equipment = row.FieldValue<string>(AlarmFields.EquipmentPath) ?? row.FieldValue<string>(AlarmFields.UnitOfWork);
            return equipment != null && (string.Equals(equipment, _equipment, StringComparison.OrdinalIgnoreCase) ||
                                         equipment.StartsWith(_equipment + ".", StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>A filter parser whose row filters are tokenized by a regular expression.</summary>
    public interface IFilterRegex
    {
        Regex LegacyFilterRegex { get; }
    }

    /// <summary>
    /// Filter text helpers of the alarm model: combining filters and turning them into postfix token lists
    /// (a condition is three tokens: field, operator, operand).
    /// </summary>
    public static class ModelFilterParserHelper
    {
        /// <summary>
        /// Joins the lines of a filter (one row filter per line) with OR; a line without an operator
        /// compares the default field.
        /// </summary>
        public static string PrepareFilters(string filters, string defaultFieldName, string separator)
        {
            if (string.IsNullOrWhiteSpace(filters))
            {
                return filters;
            }
            var lines = filters.Split(new[] { separator }, StringSplitOptions.RemoveEmptyEntries).Select(l => l.Trim()).Where(l => l.Length > 0)
                               .Select(l => Regex.IsMatch(l, "[=<>]|\\bLIKE\\b", RegexOptions.IgnoreCase) ? l : defaultFieldName + "=" + l).ToList();
            return lines.Count == 1 ? lines[0] : string.Join(" OR ", lines.Select(l => "(" + l + ")"));
        }

        public static List<string> InfixToPostfix(string filter, Regex regex)
        {
            var output = new List<string>();
            var operators = new Stack<string>();
            int position = 0;
            foreach (Match match in regex.Matches(filter))
            {
                if (filter.Substring(position, match.Index - position).Trim().Length > 0)
                {
                    return null;
                }
                position = match.Index + match.Length;
                string token = match.Value.Trim().ToUpperInvariant();
                if (match.Groups["field"].Success)
                {
                    output.Add(match.Groups["field"].Value);
                    output.Add(match.Groups["op"].Value);
                    output.Add(match.Groups["value"].Value);
                }
                else if (token == "(")
                {
                    operators.Push(token);
                }
                else if (token == ")")
                {
                    while (operators.Count > 0 && operators.Peek() != "(")
                    {
                        output.Add(operators.Pop());
                    }
                    if (operators.Count == 0)
                    {
                        return null;
                    }
                    operators.Pop();
                }
                else if (token == "TRUE" || token == "FALSE")
                {
                    output.Add(token);
                }
                else
                {
                    while (operators.Count > 0 && operators.Peek() != "(" && Precedence(operators.Peek()) >= Precedence(token) && token != "NOT")
                    {
                        output.Add(operators.Pop());
                    }
                    operators.Push(token);
                }
            }
            if (filter.Substring(position).Trim().Length > 0)
            {
                return null;
            }
            while (operators.Count > 0)
            {
                string op = operators.Pop();
                if (op == "(")
                {
                    return null;
                }
                output.Add(op);
            }
            return output;
        }

        private static int Precedence(string op)
        {
            return op == "NOT" ? 3 : op == "AND" ? 2 : 1;
        }
    }

    /// <summary>
    /// Optimises a postfix filter for one connection: conditions on the cluster become TRUE or FALSE.
    /// </summary>
    public static class ConnectionFilterParserHelper
    {
        /// <summary>
        /// Replaces the cluster conditions in place and folds the constants; returns the number of
        /// tokens left, 0 when the filter reduces to TRUE (nothing left to filter on).
        /// </summary>
        public static int Optimise(List<string> postFix, string currentCluster)
        {
            var stack = new Stack<List<string>>();
            for (int i = 0; i < postFix.Count; i++)
            {
                string token = postFix[i].ToUpperInvariant();
                if (token == "AND" || token == "OR")
                {
                    List<string> right = stack.Pop();
                    List<string> left = stack.Pop();
                    stack.Push(Fold(left, right, token));
                }
                else if (token == "NOT")
                {
                    List<string> operand = stack.Pop();
                    stack.Push(IsConstant(operand, "TRUE") ? new List<string> { "FALSE" } :
                               IsConstant(operand, "FALSE") ? new List<string> { "TRUE" } : operand.Concat(new[] { "NOT" }).ToList());
                }
                else if (token == "TRUE" || token == "FALSE")
                {
                    stack.Push(new List<string> { token });
                }
                else
                {
                    string op = postFix[++i];
                    string operand = postFix[++i];
                    if (string.Equals(postFix[i - 2], "CLUSTER", StringComparison.OrdinalIgnoreCase))
                    {
                        bool same = string.Equals(operand.Trim('\'', '"'), currentCluster, StringComparison.OrdinalIgnoreCase);
                        stack.Push(new List<string> { (op == "<>" || op == "!=") != same ? "TRUE" : "FALSE" });
                    }
                    else
                    {
                        stack.Push(new List<string> { postFix[i - 2], op, operand });
                    }
                }
            }
            List<string> result = stack.Count == 1 ? stack.Pop() : new List<string>();
            postFix.Clear();
            if (!IsConstant(result, "TRUE"))
            {
                postFix.AddRange(result);
            }
            return postFix.Count;
        }

        private static List<string> Fold(List<string> left, List<string> right, string op)
        {
            string absorbing = op == "AND" ? "FALSE" : "TRUE";
            string neutral = op == "AND" ? "TRUE" : "FALSE";
            if (IsConstant(left, absorbing) || IsConstant(right, absorbing))
            {
                return new List<string> { absorbing };
            }
            if (IsConstant(left, neutral))
            {
                return right;
            }
            if (IsConstant(right, neutral))
            {
                return left;
            }
            return left.Concat(right).Concat(new[] { op }).ToList();
        }

        private static bool IsConstant(List<string> tokens, string value)
        {
            return tokens.Count == 1 && tokens[0] == value;
        }
    }

    /// <summary>The system connection status of a user's connection to one alarm server.</summary>
    public class ConnectionStatusChangedEventArgs : EventArgs
    {
        public ConnectionStatusChangedEventArgs(string userName, string clusterName, string serverName, ConnectionState state)
        {
            UserName = userName;
            ClusterName = clusterName;
            ServerName = serverName;
            State = state;
        }

        public string UserName { get; private set; }

        public string ClusterName { get; private set; }

        public string ServerName { get; private set; }

        public ConnectionState State { get; private set; }
    }

    /// <summary>
    /// A filter over the alarm configuration (alarm objects), for record lookups by tag or number.
    /// </summary>
    public class ConfigFilter : AlarmFilter
    {
        public ConfigFilter(ITaskQueue taskQueue)
            : base(taskQueue, FilterType.Configuration, null, null, null, null)
        {
        }
    }

    /// <summary>
    /// An alarm command bound to a user's session: its commands run there.
    /// </summary>
    public class AlarmCommand : SimpleAlarmCommand
    {
        private readonly IUserConnectionSession _session;

        public AlarmCommand(IUserConnectionSession session, bool forwardToMain)
            : base(AlarmCommandType.Add)
        {
            _session = session;
            ForwardToMain = forwardToMain;
        }

        public int hClient;

        protected override ITask<CommandStatus, IConvertible> Execute(SimpleAlarmCommand command)
        {
            return _session == null ? null : _session.ExecuteCommand(command);
        }
    }
}
