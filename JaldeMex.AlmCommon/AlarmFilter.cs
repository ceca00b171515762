/*
 * Turns row-filter text into the form the alarm model parses, and holds an alarm query's settings.
 * RowFilterSyntax.Tokenize splits the text into tokens. AlarmClientFilterParser then resolves
 * names through an upper-case alias dictionary or DataAccessFilterEngineHelper, rewrites lone
 * values as comparisons, and checks the result with RowCondition.Parse. AlarmFilter parses its
 * texts when built; later changes run only in tasks on its own or a shared queue, and
 * UpdateProperties applies a batch gathered by FilterModifiedEventArgs.Builder and raises
 * Modified. TranslationDictionary must be set before DefaultFilterParser is first read.
 */
namespace JaldeMex.AlmCommon
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Text;
    using Torleren.Platform.Tasks;

    /// <summary>
    /// Names a field of the alarm model under a (legacy) alias.
    /// </summary>
    public interface IFieldDescriptor
    {
        AlarmFields Name { get; }
    }

    public class AlarmFieldDescriptor : IFieldDescriptor
    {
        /// <summary>
        /// Descriptors made this way report their type as String.
        /// </summary>
        public AlarmFieldDescriptor(AlarmFields name)
            : this(name, TypeCode.String)
        {
        }

        public AlarmFieldDescriptor(AlarmFields name, TypeCode type)
        {
            Name = name;
            Type = type;
        }

        public AlarmFields Name { get; private set; }

        public TypeCode Type { get; private set; }
    }

    /// <summary>
    /// Turns a row filter string into the parsed form the alarm model keeps (field names resolved).
    /// </summary>
    public interface IFilterParser
    {
        /// <summary>
        /// The field that a lone value in a row filter is compared with.
        /// </summary>
        AlarmFields DefaultFieldName { get; }

        AlarmError Parse(string rowFilter, ref string parsedFilter);
    }

    /// <summary>
    /// Parses row filters whose field names are legacy aliases (looked up in a translation dictionary)
    /// or AlarmFields names; a bare value is compared with the default field.
    /// </summary>
    public class AlarmClientFilterParser : IFilterParser, IFilterRegex
    {
        /// <summary>
        /// Exposed through LegacyFilterRegex; Parse itself tokenizes with RowFilterSyntax.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex Tokens = new System.Text.RegularExpressions.Regex(
            @"\(|\)|\bAND\b|\bOR\b|\bNOT\b|\bTRUE\b|\bFALSE\b|(?<field>\w+)\s*(?<op><>|!=|<=|>=|=|<|>|\bLIKE\b)\s*(?<value>'(?:[^']|'')*'|""[^""]*""|\{[^}]*\}|[^\s()]+)",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);

        public System.Text.RegularExpressions.Regex LegacyFilterRegex
        {
            get { return Tokens; }
        }

        private readonly Dictionary<string, IFieldDescriptor> _aliases;

        /// <summary>
        /// aliases may be null, leaving only the helper's field names; its keys must be upper case,
        /// because TryResolve upper-cases the name before the lookup.
        /// </summary>
        public AlarmClientFilterParser(Dictionary<string, IFieldDescriptor> aliases, AlarmFields defaultFieldName)
        {
            _aliases = aliases;
            DefaultFieldName = defaultFieldName;
        }

        public AlarmFields DefaultFieldName { get; private set; }

        public AlarmError Parse(string rowFilter, ref string parsedFilter)
        {
            List<RowFilterToken> tokens;
            // A tokenizing error is returned as is, and parsedFilter is left untouched.
            AlarmError error = RowFilterSyntax.Tokenize(rowFilter, out tokens);
            if (error != AlarmError.None)
            {
                return error;
            }
            var parsed = new StringBuilder();
            // Tokens are rewritten one by one and joined with single spaces, e.g. TAG=Pump1
            // becomes Tag = 'Pump1' when TAG resolves to AlarmFields.Tag.
            for (int i = 0; i < tokens.Count; i++)
            {
                // A value counts as lone when neither neighbour is an operator: 'P1' OR 'P2'
                // becomes Tag = 'P1' OR Tag = 'P2' with Tag as the default field; an unquoted word
                // there is a Name token, not a value.
                RowFilterToken token = tokens[i];
                string text = token.Text;
                if (token.Kind == RowFilterTokenKind.Name)
                {
                    AlarmFields field;
                    // Every name must resolve; the first unknown one ends the parse with
                    // InvalidFilterToken.
                    if (!TryResolve(token.Text, out field))
                    {
                        return AlarmError.InvalidFilterToken;
                    }
                    // The enum member's name is written, so the parsed text uses model field names
                    // whatever alias was typed.
                    text = field.ToString();
                }
                else if (token.Kind == RowFilterTokenKind.Value && (i + 1 >= tokens.Count || tokens[i + 1].Kind != RowFilterTokenKind.Operator) &&
                         (i == 0 || tokens[i - 1].Kind != RowFilterTokenKind.Operator))
                {
                    // A value standing alone compares the default field.
                    text = DefaultFieldName + " = " + token.Text;
                }
                if (parsed.Length > 0)
                {
                    parsed.Append(' ');
                }
                parsed.Append(text);
            }
            // parsedFilter is set before validation, so on ParseFailure the caller still receives
            // the rewritten text.
            parsedFilter = parsed.ToString();
            // RowCondition.Parse serves only as a check here; a null result marks the expression
            // as unparsable.
            return RowCondition.Parse(parsedFilter) == null ? AlarmError.ParseFailure : AlarmError.None;
        }

        private bool TryResolve(string name, out AlarmFields field)
        {
            IFieldDescriptor descriptor;
            // The alias dictionary is consulted before the helper's own names, using the
            // upper-cased name as key.
            if (_aliases != null && _aliases.TryGetValue(name.ToUpperInvariant(), out descriptor))
            {
                field = descriptor.Name;
                return true;
            }
            return DataAccessFilterEngineHelper.TryNameToAlarmField(name, out field);
        }
    }

    internal enum RowFilterTokenKind
    {
        Name,
        Operator,
        Value,
        Logical,
        Bracket
    }

    internal class RowFilterToken
    {
        internal RowFilterToken(RowFilterTokenKind kind, string text)
        {
            Kind = kind;
            Text = text;
        }

        internal RowFilterTokenKind Kind { get; private set; }

        internal string Text { get; private set; }
    }

    /// <summary>
    /// The row filter syntax: conditions "FIELD op value" (op one of = <> != < <= > >= LIKE), joined by
    /// AND / OR / NOT and brackets; values are numbers, quoted strings ('..' or ".."), NULL or {TS '...'}.
    /// Strings come out single-quoted.
    /// </summary>
    internal static class RowFilterSyntax
    {
        private static readonly string[] Logical = { "AND", "OR", "NOT" };

        /// <summary>
        /// Scans left to right and emits one token per step; null text yields an empty list and
        /// None.
        /// </summary>
        internal static AlarmError Tokenize(string text, out List<RowFilterToken> tokens)
        {
            tokens = new List<RowFilterToken>();
            int i = 0;
            while (text != null && i < text.Length)
            {
                char c = text[i];
                if (char.IsWhiteSpace(c))
                {
                    i++;
                }
                else if (c == '(' || c == ')')
                {
                    tokens.Add(new RowFilterToken(RowFilterTokenKind.Bracket, c.ToString()));
                    i++;
                }
                else if (c == '=' || c == '<' || c == '>' || c == '!')
                {
                    int start = i++;
                    // A one-character operator may take a trailing '=', and '<' may take '>',
                    // giving <=, >=, ==, != and <>.
                    if (i < text.Length && (text[i] == '=' || (c == '<' && text[i] == '>')))
                    {
                        i++;
                    }
                    string op = text.Substring(start, i - start);
                    // A '!' not followed by '=' is rejected.
                    if (op == "!")
                    {
                        return AlarmError.InvalidFilterToken;
                    }
                    // != is stored as <>, so later stages see only one inequality form.
                    tokens.Add(new RowFilterToken(RowFilterTokenKind.Operator, op == "!=" ? "<>" : op));
                }
                else if (c == '\'' || c == '"')
                {
                    var value = new StringBuilder();
                    i++;
                    // Reads up to the matching quote; a doubled quote character inside stands for
                    // one, e.g. "a""b" reads a"b; reaching the end first is a ParseFailure.
                    while (true)
                    {
                        if (i >= text.Length)
                        {
                            return AlarmError.ParseFailure;
                        }
                        if (text[i] == c)
                        {
                            if (i + 1 < text.Length && text[i + 1] == c)
                            {
                                value.Append(c);
                                i += 2;
                                continue;
                            }
                            i++;
                            break;
                        }
                        value.Append(text[i++]);
                    }
                    // The content is re-quoted with single quotes and embedded single quotes are
                    // doubled, so "O'Neil" becomes 'O''Neil'.
                    tokens.Add(new RowFilterToken(RowFilterTokenKind.Value, "'" + value.ToString().Replace("'", "''") + "'"));
                }
                else if (c == '{')
                {
                    // A braced value runs to the first closing brace and is kept verbatim, braces
                    // included.
                    int end = text.IndexOf('}', i);
                    if (end < 0)
                    {
                        return AlarmError.ParseFailure;
                    }
                    tokens.Add(new RowFilterToken(RowFilterTokenKind.Value, text.Substring(i, end - i + 1)));
                    i = end + 1;
                }
                else
                {
                    int start = i;
                    // The first character can't be a stop character, because each of those is
                    // handled above, so every word is non-empty and the scan always advances.
                    while (i < text.Length && !char.IsWhiteSpace(text[i]) && "()=<>!'\"".IndexOf(text[i]) < 0)
                    {
                        i++;
                    }
                    string word = text.Substring(start, i - start);
                    string upper = word.ToUpperInvariant();
                    double number;
                    // Keywords match case-insensitively and are stored in upper case.
                    if (Logical.Contains(upper))
                    {
                        tokens.Add(new RowFilterToken(RowFilterTokenKind.Logical, upper));
                    }
                    else if (upper == "LIKE" || upper == "IS")
                    {
                        tokens.Add(new RowFilterToken(RowFilterTokenKind.Operator, upper));
                    }
                    else if (upper == "NULL" || double.TryParse(word, NumberStyles.Float, CultureInfo.InvariantCulture, out number))
                    {
                        // Numbers keep their original spelling, e.g. 1e3 stays 1e3; NULL is
                        // normalised to upper case.
                        tokens.Add(new RowFilterToken(RowFilterTokenKind.Value, upper == "NULL" ? "NULL" : word));
                    }
                    else if (tokens.Count > 0 && tokens[tokens.Count - 1].Kind == RowFilterTokenKind.Operator)
                    {
                        // An unquoted word after an operator is a string value, as in TAG=Pump1.
                        tokens.Add(new RowFilterToken(RowFilterTokenKind.Value, "'" + word.Replace("'", "''") + "'"));
                    }
                    else
                    {
                        // Any other word is taken as a field name; the parser later decides
                        // whether it resolves.
                        tokens.Add(new RowFilterToken(RowFilterTokenKind.Name, word));
                    }
                }
            }
            return AlarmError.None;
        }
    }

    /// <summary>
    /// Constants of the filter parser.
    /// </summary>
    public static class FilterParserDefs
    {
        public const string NullString = "NULL";

        /// <summary>Separates the row filters of one filter string.</summary>
        public const string Separator = "\n";
    }

    /// <summary>
    /// Collects the changes to apply to a filter through IAlarmFilter.UpdateProperties.
    /// </summary>
    public class FilterModifiedEventArgs : EventArgs
    {
        /// <summary>
        /// Private, so instances come only from CreateBuilder.
        /// </summary>
        private FilterModifiedEventArgs(IAlarmFilter filter)
        {
            Filter = filter;
        }

        public IAlarmFilter Filter { get; private set; }

        public FilterType? NewType { get; private set; }

        public string NewRowFilters { get; private set; }

        /// <summary>
        /// Distinguishes a null NewRowFilters meant as "clear" from one that was not given;
        /// UpdateProperties tests this flag rather than the value.
        /// </summary>
        public bool RowFiltersSet { get; private set; }

        public string NewFieldNames { get; private set; }

        public string NewOrderbyKeys { get; private set; }

        public string NewClusterNames { get; private set; }

        public int? NewMaxRows { get; private set; }

        public int? NewMinRows { get; private set; }

        public IEnumerable<IAlarmRow> NewKeys { get; private set; }

        public string NewAreaFilter { get; private set; }

        public string NewCategoryFilter { get; private set; }

        /// <summary>
        /// Plays the same role for NewKeys, which may legitimately be set to null.
        /// </summary>
        public bool KeysSet { get; private set; }

        /// <summary>
        /// Chain the Builder calls, then pass its Args to UpdateProperties.
        /// </summary>
        public static Builder CreateBuilder(IAlarmFilter filter)
        {
            return new Builder(new FilterModifiedEventArgs(filter));
        }

        /// <summary>
        /// X(value) sets a property; XCheckDefault(value) sets it only when the value is given (not null).
        /// </summary>
        public class Builder
        {
            internal Builder(FilterModifiedEventArgs args)
            {
                Args = args;
            }

            public FilterModifiedEventArgs Args { get; private set; }

            public Builder Type(FilterType type) { Args.NewType = type; return this; }

            public Builder TypeCheckDefault(FilterType type) { return Type(type); }

            /// <summary>
            /// Marks the row filters as set even when rowFilters is null, which clears them when
            /// the update is applied.
            /// </summary>
            public Builder RowFilters(string rowFilters) { Args.NewRowFilters = rowFilters; Args.RowFiltersSet = true; return this; }

            /// <summary>
            /// A null argument leaves the args unchanged, so RowFiltersCheckDefault(null) keeps the
            /// filter's current row filters.
            /// </summary>
            public Builder RowFiltersCheckDefault(string rowFilters) { return rowFilters == null ? this : RowFilters(rowFilters); }

            /// <summary>
            /// Null becomes empty, so a non-null value always means "set" to UpdateProperties, and
            /// an empty text clears the field list.
            /// </summary>
            public Builder FieldNames(string fieldNames) { Args.NewFieldNames = fieldNames ?? string.Empty; return this; }

            public Builder FieldNamesCheckDefault(string fieldNames) { return fieldNames == null ? this : FieldNames(fieldNames); }

            public Builder OrderbyKeys(string orderbyKeys) { Args.NewOrderbyKeys = orderbyKeys ?? string.Empty; return this; }

            public Builder OrderbyKeysCheckDefault(string orderbyKeys) { return orderbyKeys == null ? this : OrderbyKeys(orderbyKeys); }

            public Builder ClusterNames(string clusterNames) { Args.NewClusterNames = clusterNames ?? string.Empty; return this; }

            public Builder ClusterNamesCheckDefault(string clusterNames) { return clusterNames == null ? this : ClusterNames(clusterNames); }

            public Builder MaxRows(int maxRows) { Args.NewMaxRows = maxRows; return this; }

            public Builder MaxRowsCheckDefault(int maxRows) { return MaxRows(maxRows); }

            public Builder MinRows(int minRows) { Args.NewMinRows = minRows; return this; }

            public Builder AreaFilterCheckDefault(string areaFilter) { if (areaFilter != null) { Args.NewAreaFilter = areaFilter; } return this; }

            public Builder CategoryFilterCheckDefault(string categoryFilter) { if (categoryFilter != null) { Args.NewCategoryFilter = categoryFilter; } return this; }

            /// <summary>
            /// Like RowFilters, the flag lets null keys be applied.
            /// </summary>
            public Builder Keys(IEnumerable<IAlarmRow> keys) { Args.NewKeys = keys; Args.KeysSet = true; return this; }

            public Builder KeysCheckDefault(IEnumerable<IAlarmRow> keys) { return keys == null ? this : Keys(keys); }
        }
    }

    /// <summary>
    /// The definition of an alarm query: type, row filters, fields, sort keys, clusters and row limits.
    /// </summary>
    public interface IAlarmFilter
    {
        FilterType Type { get; }

        string RowFiltersAsString { get; }

        string ParsedRowFilter { get; }

        List<string> RowFilterList { get; }

        string FieldNamesAsString { get; }

        List<AlarmFields> FieldNameList { get; }

        string OrderbyKeysAsString { get; }

        List<KeyValuePair<AlarmFields, SortingDirection>> OrderbyKeyList { get; }

        string ClusterNamesAsString { get; }

        List<string> ClusterNameList { get; }

        string AreaFilterAsString { get; }

        string CategoryFilterAsString { get; }

        int MaxRows { get; }

        int MinRows { get; }

        IEnumerable<IAlarmRow> Keys { get; }

        AlarmError ErrorStatus { get; }

        SortingDirection DefaultSortingMode { get; }

        AlarmFields DefaultSortingField { get; }

        SortingDirection DefaultCaeSortingMode { get; }

        AlarmFields DefaultCaeSortingField { get; }

        int DefaultHistoricSortingTimeRange { get; }

        ITask<IAlarmFilter> Copy(ITaskQueue taskQueue);

        ITask<IAlarmFilter> GetFilterForSingleCluster(ITaskQueue taskQueue, string clusterName);

        ITask<AlarmError> UpdateProperties(FilterModifiedEventArgs args);

        ITask<AlarmError> SetMaxRows(int maxRows);

        ITask<AlarmError> SetOrderbyKeysAsString(string orderbyKeys);

        ITask<AlarmError> SetFieldNamesAsString(string fieldNames);

        ITask<AlarmError> SetAreaFilterAsString(string areaFilter);

        ITask<AlarmError> SetCategoryFilterAsString(string categoryFilter);

        ITask SetKeys(IEnumerable<IAlarmRow> keys);

        ITask<IRowFilterSessionCreateArgs> CreateRowFilterSession(ITaskQueue taskQueue, int size, IRowFilterSessionCreateArgs args);

        ITask SendUnsubscribe();

        string GetFilterAsString();
    }

    /// <summary>
    /// The alarm filter. The property changes run on the filter's task queue.
    /// </summary>
    public class AlarmFilter : IAlarmFilter, JaldeMex.Alarm.Client.Model.Interfaces.IAreaFilterable, JaldeMex.Alarm.Client.Model.Interfaces.ICategoryFilterable
    {
        private readonly ITaskQueue _taskQueue;

        /// <summary>
        /// Type Common with no texts; with a null queue, later tasks run on the shared static
        /// queue.
        /// </summary>
        public AlarmFilter(ITaskQueue taskQueue)
            : this(taskQueue, FilterType.Common, null, null, null, null)
        {
        }

        public AlarmFilter(ITaskQueue taskQueue, FilterType type, string rowFilters, string fieldNames, string orderbyKeys, string clusterNames,
                           int minRows = -1, int maxRows = 0, string areaFilter = null, string categoryFilter = null,
                           SortingDirection defaultSortingMode = SortingDirection.Descending, AlarmFields defaultSortingField = AlarmFields.RecordTime,
                           SortingDirection defaultCaeSortingMode = SortingDirection.Descending, AlarmFields defaultCaeSortingField = AlarmFields.RecordTime,
                           int defaultHistoricSortingTimeRange = 0)
        {
            _taskQueue = taskQueue;
            Type = type;
            MaxRows = maxRows;
            MinRows = minRows;
            AreaFilterAsString = areaFilter;
            CategoryFilterAsString = categoryFilter;
            DefaultSortingMode = defaultSortingMode;
            DefaultSortingField = defaultSortingField;
            DefaultCaeSortingMode = defaultCaeSortingMode;
            DefaultCaeSortingField = defaultCaeSortingField;
            DefaultHistoricSortingTimeRange = defaultHistoricSortingTimeRange;
            // Row filters are applied first, and ErrorStatus keeps the earliest error, e.g. a bad
            // row filter plus a bad field name reports the row filter's error; every part is still
            // applied.
            ErrorStatus = ApplyRowFilters(rowFilters);
            AlarmError error = ApplyFieldNames(fieldNames);
            ErrorStatus = ErrorStatus != AlarmError.None ? ErrorStatus : error;
            error = ApplyOrderbyKeys(orderbyKeys);
            ErrorStatus = ErrorStatus != AlarmError.None ? ErrorStatus : error;
            // Cluster names cannot fail, so they never affect ErrorStatus.
            ApplyClusterNames(clusterNames);
        }

        /// <summary>
        /// Legacy field-name aliases (upper case) to model fields, set by the adaptor at start.
        /// </summary>
        public static Dictionary<string, IFieldDescriptor> TranslationDictionary { get; set; }

        private static IFilterParser _defaultFilterParser;

        /// <summary>
        /// The parser used when none is given: the translation dictionary's aliases, bare values compare TAG.
        /// </summary>
        public static IFilterParser DefaultFilterParser
        {
            get
            {
                // Built lazily from whatever TranslationDictionary holds at the first read;
                // replacing the dictionary later does not reach this parser, and assigning null
                // makes the next read build a new one.
                if (_defaultFilterParser == null)
                {
                    _defaultFilterParser = new AlarmClientFilterParser(TranslationDictionary, AlarmFields.Tag);
                }
                return _defaultFilterParser;
            }
            set
            {
                _defaultFilterParser = value;
            }
        }

        public FilterType Type { get; private set; }

        public string RowFiltersAsString { get; private set; }

        public string ParsedRowFilter { get; private set; }

        /// <summary>
        /// The row filters one per line (a row filter string may hold several, separated by line breaks).
        /// </summary>
        public List<string> RowFilterList
        {
            get
            {
                // Splitting on both \r and \n with empty entries removed makes \r\n count as one
                // break, e.g. "A\r\nB" gives [A, B].
                return string.IsNullOrEmpty(RowFiltersAsString)
                    ? new List<string>()
                    : RowFiltersAsString.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            }
        }

        public string FieldNamesAsString { get; private set; }

        public List<AlarmFields> FieldNameList { get; private set; }

        public string OrderbyKeysAsString { get; private set; }

        public List<KeyValuePair<AlarmFields, SortingDirection>> OrderbyKeyList { get; private set; }

        public string ClusterNamesAsString { get; private set; }

        public List<string> ClusterNameList { get; private set; }

        public string AreaFilterAsString { get; private set; }

        public string CategoryFilterAsString { get; private set; }

        public int MaxRows { get; private set; }

        public int MinRows { get; private set; }

        public IEnumerable<IAlarmRow> Keys { get; private set; }

        public AlarmError ErrorStatus { get; private set; }

        public SortingDirection DefaultSortingMode { get; private set; }

        public AlarmFields DefaultSortingField { get; private set; }

        public SortingDirection DefaultCaeSortingMode { get; private set; }

        public AlarmFields DefaultCaeSortingField { get; private set; }

        public int DefaultHistoricSortingTimeRange { get; private set; }

        /// <summary>
        /// Parses a row filter with the default parser.
        /// </summary>
        public static AlarmError ParseRowFilters(string rowFilters, ref string parsedRowFilters)
        {
            return ParseRowFilters(rowFilters, ref parsedRowFilters, DefaultFilterParser);
        }

        public static AlarmError ParseRowFilters(string rowFilters, ref string parsedRowFilters, IFilterParser parser)
        {
            // Blank input is valid and parses to an empty string.
            if (string.IsNullOrWhiteSpace(rowFilters))
            {
                parsedRowFilters = string.Empty;
                return AlarmError.None;
            }
            // Lines holding only whitespace are dropped before the lines are counted.
            string[] lines = rowFilters.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).Where(l => l.Trim().Length > 0).ToArray();
            if (lines.Length > 1)
            {
                // Several row filters (one per line): a row matches when it matches any of them.
                var parsedLines = new List<string>();
                foreach (string line in lines)
                {
                    string parsedLine = null;
                    AlarmError error = (parser ?? DefaultFilterParser).Parse(line, ref parsedLine);
                    // The first failing line ends the parse, and parsedRowFilters keeps its
                    // previous value.
                    if (error != AlarmError.None)
                    {
                        return error;
                    }
                    // Each line is bracketed so its own AND/OR cannot mix with the joining OR,
                    // e.g. TAG=A and TAG=B on two lines give (Tag = 'A') OR (Tag = 'B').
                    parsedLines.Add("(" + parsedLine + ")");
                }
                parsedRowFilters = string.Join(" OR ", parsedLines);
                return AlarmError.None;
            }
            // A single line is parsed without brackets.
            return (parser ?? DefaultFilterParser).Parse(rowFilters, ref parsedRowFilters);
        }

        /// <summary>
        /// The first sort key of the filter, else its default sorting field.
        /// </summary>
        public static AlarmFields MainSortingKey(IAlarmFilter filter)
        {
            // "Priority DESC, Tag" gives Priority; with no sort keys the default sorting field is
            // returned.
            return filter.OrderbyKeyList != null && filter.OrderbyKeyList.Count > 0 ? filter.OrderbyKeyList[0].Key : filter.DefaultSortingField;
        }

        public static SortingDirection MainSortingDirection(IAlarmFilter filter)
        {
            return filter.OrderbyKeyList != null && filter.OrderbyKeyList.Count > 0 ? filter.OrderbyKeyList[0].Value : filter.DefaultSortingMode;
        }

        /// <summary>
        /// Rebuilds a filter from GetFilterAsString's text.
        /// </summary>
        public static AlarmFilter FromFilterString(string text)
        {
            // Parts follow GetFilterAsString's order: type, row filters, field names, sort keys,
            // clusters, MaxRows, MinRows, area, category; fewer than nine parts or non-numeric
            // counts throw.
            string[] parts = text.Split('\u001f');
            // The constructor takes minRows before maxRows, hence part 6 before part 5; the
            // rebuilt filter gets no queue, no keys and the constructor's default sorting
            // settings, and its texts are parsed again.
            return new AlarmFilter(null, (FilterType)int.Parse(parts[0], CultureInfo.InvariantCulture), Empty(parts[1]), Empty(parts[2]), Empty(parts[3]), Empty(parts[4]),
                                   int.Parse(parts[6], CultureInfo.InvariantCulture), int.Parse(parts[5], CultureInfo.InvariantCulture), Empty(parts[7]), Empty(parts[8]));
        }

        private static string Empty(string value)
        {
            // Empty parts come back as null, so a filter saved with an empty text is restored with
            // null there.
            return value.Length == 0 ? null : value;
        }

        /// <summary>
        /// The row, category and area filters as one expression, each part bracketed and ANDed.
        /// </summary>
        public static string GetFilterAsString(string rowFilters, string categoryFilter, string areaFilter)
        {
            // Blank parts are dropped; a single remaining part is returned bare, while several are
            // bracketed and ANDed in row, category, area order, e.g. A and B give (A) AND (B);
            // with none left the result is an empty string.
            var parts = new[] { rowFilters, categoryFilter, areaFilter }.Where(p => !string.IsNullOrWhiteSpace(p)).ToList();
            return parts.Count == 1 ? parts[0] : string.Join(" AND ", parts.Select(p => "(" + p + ")"));
        }

        public string GetFilterAsString()
        {
            return string.Join("\u001f", ((int)Type).ToString(CultureInfo.InvariantCulture), RowFiltersAsString ?? string.Empty, FieldNamesAsString ?? string.Empty,
                               OrderbyKeysAsString ?? string.Empty, ClusterNamesAsString ?? string.Empty, MaxRows.ToString(CultureInfo.InvariantCulture),
                               MinRows.ToString(CultureInfo.InvariantCulture), AreaFilterAsString ?? string.Empty, CategoryFilterAsString ?? string.Empty);
        }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "{0}: {1}", Type, RowFiltersAsString);
        }

        public ITask<IAlarmFilter> Copy(ITaskQueue taskQueue)
        {
            // The clone is made when the task runs on taskQueue, not when Copy is called.
            return new Task<IAlarmFilter>(taskQueue, t => t.Prop1 = Clone(taskQueue, ClusterNamesAsString));
        }

        public ITask<IAlarmFilter> GetFilterForSingleCluster(ITaskQueue taskQueue, string clusterName)
        {
            return new Task<IAlarmFilter>(taskQueue, t => t.Prop1 = Clone(taskQueue, clusterName));
        }

        private AlarmFilter Clone(ITaskQueue taskQueue, string clusterNames)
        {
            // The constructor re-parses the texts with the current TranslationDictionary, so the
            // copy gets a fresh ErrorStatus and fresh lists.
            var copy = new AlarmFilter(taskQueue, Type, RowFiltersAsString, FieldNamesAsString, OrderbyKeysAsString, clusterNames, MinRows, MaxRows,
                                       AreaFilterAsString, CategoryFilterAsString, DefaultSortingMode, DefaultSortingField, DefaultCaeSortingMode,
                                       DefaultCaeSortingField, DefaultHistoricSortingTimeRange);
            // The source's parsed filter then overwrites the re-parsed one, and Keys is shared by
            // reference rather than copied.
            copy.ParsedRowFilter = ParsedRowFilter;
            copy.Keys = Keys;
            return copy;
        }

        public ITask<AlarmError> UpdateProperties(FilterModifiedEventArgs args)
        {
            // The change runs on the filter's own queue (or the shared one) whatever queue the
            // caller uses; each part is applied only when the args mark it as given.
            return new Task<AlarmError>(Queue, t =>
            {
                t.Prop1 = AlarmError.None;
                if (args.NewAreaFilter != null)
                {
                    AreaFilterAsString = args.NewAreaFilter;
                }
                if (args.NewCategoryFilter != null)
                {
                    CategoryFilterAsString = args.NewCategoryFilter;
                }
                if (args.NewType.HasValue)
                {
                    Type = args.NewType.Value;
                }
                if (args.RowFiltersSet)
                {
                    ErrorStatus = ApplyRowFilters(args.NewRowFilters);
                    t.Prop1 = ErrorStatus;
                }
                if (args.NewFieldNames != null)
                {
                    ApplyFieldNames(args.NewFieldNames);
                }
                if (args.NewOrderbyKeys != null)
                {
                    ApplyOrderbyKeys(args.NewOrderbyKeys);
                }
                if (args.NewClusterNames != null)
                {
                    ApplyClusterNames(args.NewClusterNames);
                }
                if (args.NewMaxRows.HasValue)
                {
                    MaxRows = args.NewMaxRows.Value;
                }
                if (args.NewMinRows.HasValue)
                {
                    MinRows = args.NewMinRows.Value;
                }
                if (args.KeysSet)
                {
                    Keys = args.NewKeys;
                }
                // Modified is raised inside the task after all the given changes, with the same
                // args object.
                Modified?.Invoke(this, args);
            });
        }

        /// <summary>
        /// Like the other setters, it changes state only inside a task on Queue, so changes take
        /// effect in queue order.
        /// </summary>
        public ITask<AlarmError> SetMaxRows(int maxRows)
        {
            return new Task<AlarmError>(Queue, t => { MaxRows = maxRows; t.Prop1 = AlarmError.None; });
        }

        public ITask<AlarmError> SetOrderbyKeysAsString(string orderbyKeys)
        {
            return new Task<AlarmError>(Queue, t => t.Prop1 = ApplyOrderbyKeys(orderbyKeys));
        }

        public ITask<AlarmError> SetFieldNamesAsString(string fieldNames)
        {
            // On a bad name the text is stored but FieldNameList stays null.
            return new Task<AlarmError>(Queue, t => t.Prop1 = ApplyFieldNames(fieldNames));
        }

        public ITask<AlarmError> SetAreaFilterAsString(string areaFilter)
        {
            return new Task<AlarmError>(Queue, t => { AreaFilterAsString = areaFilter; t.Prop1 = AlarmError.None; });
        }

        public ITask<AlarmError> SetCategoryFilterAsString(string categoryFilter)
        {
            return new Task<AlarmError>(Queue, t => { CategoryFilterAsString = categoryFilter; t.Prop1 = AlarmError.None; });
        }

        public ITask SetKeys(IEnumerable<IAlarmRow> keys)
        {
            return new Task(Queue, t => Keys = keys);
        }

        /// <summary>
        /// Opens an edit session on the row filters (at most size of them); the task puts it in args.
        /// </summary>
        public ITask<IRowFilterSessionCreateArgs> CreateRowFilterSession(ITaskQueue taskQueue, int size, IRowFilterSessionCreateArgs args)
        {
            // Runs on the passed queue, not the filter's; the session is stored into args, and
            // that same args object is the task's result.
            return new Task<IRowFilterSessionCreateArgs>(taskQueue, t =>
            {
                args.RowFilterSession = new RowFilterSession(this, taskQueue, size);
                t.Prop1 = args;
            });
        }

        /// <summary>
        /// Raised when the filter's subscribers are told to drop their subscriptions.
        /// </summary>
        public event EventHandler Unsubscribe;

        /// <summary>Raised after UpdateProperties has changed the filter.</summary>
        public event EventHandler<FilterModifiedEventArgs> Modified;

        public ITask SendUnsubscribe()
        {
            // Handlers run on the filter's queue when the task executes.
            return new Task(Queue, t => Unsubscribe?.Invoke(this, EventArgs.Empty));
        }

        /// <summary>
        /// Shared by every filter built without a queue, such as those from FromFilterString; Queue
        /// creates it on first use under the name AlarmFilter.
        /// </summary>
        private static ITaskQueue _sharedQueue;

        private ITaskQueue Queue
        {
            get
            {
                if (_taskQueue != null)
                {
                    return _taskQueue;
                }
                if (_sharedQueue == null)
                {
                    _sharedQueue = TaskManager.Default.CreateQueue("AlarmFilter");
                }
                return _sharedQueue;
            }
        }

        private AlarmError ApplyRowFilters(string rowFilters)
        {
            // The raw text is kept even when parsing fails, while ParsedRowFilter becomes null.
            RowFiltersAsString = rowFilters;
            string parsed = null;
            AlarmError error = ParseRowFilters(rowFilters, ref parsed);
            ParsedRowFilter = error == AlarmError.None ? parsed : null;
            return error;
        }

        private AlarmError ApplyFieldNames(string fieldNames)
        {
            FieldNamesAsString = fieldNames;
            // Cleared first, so a failure or blank text leaves the list null rather than empty or
            // stale.
            FieldNameList = null;
            if (string.IsNullOrWhiteSpace(fieldNames))
            {
                return AlarmError.None;
            }
            var list = new List<AlarmFields>();
            // Names are comma separated and trimmed, e.g. "Tag, Priority" yields two fields; the
            // first unknown name returns InvalidName.
            foreach (string name in fieldNames.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(n => n.Trim()))
            {
                AlarmFields field;
                if (!TryResolve(name, out field))
                {
                    return AlarmError.InvalidName;
                }
                list.Add(field);
            }
            FieldNameList = list;
            return AlarmError.None;
        }

        /// <summary>
        /// "FIELD [ASC|DESC], ..."; a field without a direction sorts ascending.
        /// </summary>
        private AlarmError ApplyOrderbyKeys(string orderbyKeys)
        {
            OrderbyKeysAsString = orderbyKeys;
            OrderbyKeyList = null;
            if (string.IsNullOrWhiteSpace(orderbyKeys))
            {
                return AlarmError.None;
            }
            var list = new List<KeyValuePair<AlarmFields, SortingDirection>>();
            foreach (string key in orderbyKeys.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // Each key splits on spaces into a field and an optional direction; any words past
                // the second are ignored.
                string[] words = key.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                AlarmFields field;
                if (words.Length == 0 || !TryResolve(words[0], out field))
                {
                    return AlarmError.InvalidName;
                }
                // A second word starting with DESC, in any case, sorts descending, e.g. "Priority
                // desc, Tag" gives Priority descending then Tag ascending; ASC or any other word
                // means ascending.
                bool descending = words.Length > 1 && words[1].StartsWith("DESC", StringComparison.OrdinalIgnoreCase);
                list.Add(new KeyValuePair<AlarmFields, SortingDirection>(field, descending ? SortingDirection.Descending : SortingDirection.Ascending));
            }
            OrderbyKeyList = list;
            return AlarmError.None;
        }

        private void ApplyClusterNames(string clusterNames)
        {
            ClusterNamesAsString = clusterNames;
            // Blank text gives a null list; otherwise each name is trimmed.
            ClusterNameList = string.IsNullOrWhiteSpace(clusterNames)
                ? null
                : clusterNames.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(n => n.Trim()).ToList();
        }

        /// <summary>
        /// Performs the same lookup as the parser's TryResolve but reads the static
        /// TranslationDictionary at call time, so field and sort names follow a replaced dictionary
        /// that DefaultFilterParser may not.
        /// </summary>
        private static bool TryResolve(string name, out AlarmFields field)
        {
            IFieldDescriptor descriptor;
            if (TranslationDictionary != null && TranslationDictionary.TryGetValue(name.ToUpperInvariant(), out descriptor))
            {
                field = descriptor.Name;
                return true;
            }
            return DataAccessFilterEngineHelper.TryNameToAlarmField(name, out field);
        }
    }
}
