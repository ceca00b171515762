/*
 * Parses a row filter into a condition tree and uses that tree two ways: in memory, and as SQL
 * text. RowCondition.Parse tokenizes the text with RowFilterSyntax and builds Logical, Not and
 * Comparison nodes by recursive descent, with OR binding loosest, then AND, then NOT, parentheses
 * and single comparisons. DataAccessFilterEngine keeps a parsed condition next to its filter and
 * uses it to match, sort and limit rows and to pull out the record number or time the filter asks
 * for. DataAccessFilterParser walks the same tree through ToSql, translating each comparison to a
 * column condition, and the SOE key parser swaps range comparisons on its key field for
 * substitution markers.
 */
namespace JaldeMex.AlmCommon
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Text;
    using System.Text.RegularExpressions;

    /// <summary>
    /// A parsed row filter as a condition tree, evaluated on rows in memory.
    /// </summary>
    internal abstract class RowCondition
    {
        internal abstract bool Matches(IAlarmRow row);

        /// <summary>
        /// Yields the leaf comparisons from left to right, including those under NOT or OR, so a
        /// caller searching them sees every field the filter names regardless of how it is
        /// combined.
        /// </summary>
        internal abstract IEnumerable<Comparison> Comparisons();

        /// <summary>
        /// Parses the parsed form (field names are AlarmFields names); null when it does not parse.
        /// </summary>
        internal static RowCondition Parse(string parsedRowFilter)
        {
            List<RowFilterToken> tokens;
            // An empty or whitespace filter and a tokenizer error both give null, so a caller
            // cannot tell them apart from a syntax error.
            if (string.IsNullOrWhiteSpace(parsedRowFilter) || RowFilterSyntax.Tokenize(parsedRowFilter, out tokens) != AlarmError.None)
            {
                return null;
            }
            int position = 0;
            RowCondition condition = ParseOr(tokens, ref position);
            // Tokens left over after a complete expression make the whole parse fail; for "A = 1
            // )" parsing stops at position 3 of 4 tokens and the result is null.
            return position == tokens.Count ? condition : null;
        }

        private static RowCondition ParseOr(List<RowFilterToken> tokens, ref int position)
        {
            RowCondition left = ParseAnd(tokens, ref position);
            // The loop makes OR left-associative: "a OR b OR c" becomes Logical(Logical(a, b), c);
            // a failed right operand turns the whole result into null.
            while (left != null && position < tokens.Count && tokens[position].Text == "OR")
            {
                position++;
                RowCondition right = ParseAnd(tokens, ref position);
                left = right == null ? null : new Logical(left, right, false);
            }
            return left;
        }

        private static RowCondition ParseAnd(List<RowFilterToken> tokens, ref int position)
        {
            // Because each OR operand is parsed here first, AND binds tighter: "a OR b AND c"
            // becomes a OR (b AND c).
            RowCondition left = ParseUnary(tokens, ref position);
            while (left != null && position < tokens.Count && tokens[position].Text == "AND")
            {
                position++;
                RowCondition right = ParseUnary(tokens, ref position);
                left = right == null ? null : new Logical(left, right, true);
            }
            return left;
        }

        private static RowCondition ParseUnary(List<RowFilterToken> tokens, ref int position)
        {
            if (position >= tokens.Count)
            {
                return null;
            }
            if (tokens[position].Text == "NOT")
            {
                position++;
                // NOT takes only the next unary item, so "NOT a AND b" is (NOT a) AND b; it can be
                // repeated, as in "NOT NOT a".
                RowCondition inner = ParseUnary(tokens, ref position);
                return inner == null ? null : new Not(inner);
            }
            if (tokens[position].Text == "(")
            {
                position++;
                RowCondition inner = ParseOr(tokens, ref position);
                // A nested expression must end with ")"; a missing closing parenthesis fails the
                // parse.
                if (inner == null || position >= tokens.Count || tokens[position].Text != ")")
                {
                    return null;
                }
                position++;
                return inner;
            }
            AlarmFields field;
            // A comparison is exactly a name, an operator and a value token in that order, and the
            // name must map to an AlarmFields value; anything else, including fewer than three
            // tokens remaining, fails.
            if (position + 2 >= tokens.Count ||
                tokens[position].Kind != RowFilterTokenKind.Name || tokens[position + 1].Kind != RowFilterTokenKind.Operator ||
                tokens[position + 2].Kind != RowFilterTokenKind.Value || !DataAccessFilterEngineHelper.TryNameToAlarmField(tokens[position].Text, out field))
            {
                return null;
            }
            var comparison = new Comparison(field, tokens[position + 1].Text, tokens[position + 2].Text);
            position += 3;
            return comparison;
        }

        internal sealed class Logical : RowCondition
        {
            private readonly RowCondition _left;
            private readonly RowCondition _right;
            private readonly bool _and;

            /// <summary>
            /// The and flag selects AND when true and OR when false.
            /// </summary>
            internal Logical(RowCondition left, RowCondition right, bool and)
            {
                _left = left;
                _right = right;
                _and = and;
            }

            internal override bool Matches(IAlarmRow row)
            {
                // The C# operators short-circuit, so the right side is not evaluated once the left
                // side decides the result.
                return _and ? _left.Matches(row) && _right.Matches(row) : _left.Matches(row) || _right.Matches(row);
            }

            internal override IEnumerable<Comparison> Comparisons()
            {
                return _left.Comparisons().Concat(_right.Comparisons());
            }

            internal string ToSql(Func<Comparison, string> comparisonToSql)
            {
                // Every binary node is wrapped in parentheses, so the SQL keeps the grouping of
                // the tree without relying on SQL operator precedence.
                return "(" + ToSql(_left, comparisonToSql) + (_and ? " AND " : " OR ") + ToSql(_right, comparisonToSql) + ")";
            }
        }

        internal sealed class Not : RowCondition
        {
            internal Not(RowCondition inner)
            {
                Inner = inner;
            }

            internal RowCondition Inner { get; private set; }

            internal override bool Matches(IAlarmRow row)
            {
                return !Inner.Matches(row);
            }

            internal override IEnumerable<Comparison> Comparisons()
            {
                return Inner.Comparisons();
            }
        }

        /// <summary>
        /// Writes the condition as SQL, each comparison through the given function.
        /// </summary>
        internal static string ToSql(RowCondition condition, Func<Comparison, string> comparisonToSql)
        {
            // Logical and Not nodes recurse; any other node is cast to Comparison and handed to
            // the caller's function, which decides the SQL of each leaf.
            var logical = condition as Logical;
            if (logical != null)
            {
                return logical.ToSql(comparisonToSql);
            }
            var not = condition as Not;
            if (not != null)
            {
                return "NOT (" + ToSql(not.Inner, comparisonToSql) + ")";
            }
            return comparisonToSql((Comparison)condition);
        }

        internal sealed class Comparison : RowCondition
        {
            internal Comparison(AlarmFields field, string op, string value)
            {
                Field = field;
                Operator = op;
                Value = value;
            }

            internal AlarmFields Field { get; private set; }

            internal string Operator { get; private set; }

            /// <summary>The value as written in the parsed filter: a number, 'string', NULL or {TS '...'}.</summary>
            internal string Value { get; private set; }

            /// <summary>
            /// Strips the literal syntax from Value: {TS '...'} gives the text between its first
            /// and last quote, a quoted string loses its quotes and has doubled quotes undone
            /// ("'it''s'" gives "it's"), and numbers and NULL come back unchanged.
            /// </summary>
            internal string Text
            {
                get
                {
                    if (Value.StartsWith("{", StringComparison.Ordinal))
                    {
                        int start = Value.IndexOf('\'');
                        int end = Value.LastIndexOf('\'');
                        return end > start ? Value.Substring(start + 1, end - start - 1) : Value;
                    }
                    return Value.StartsWith("'", StringComparison.Ordinal) ? Value.Substring(1, Value.Length - 2).Replace("''", "'") : Value;
                }
            }

            internal override IEnumerable<Comparison> Comparisons()
            {
                yield return this;
            }

            internal override bool Matches(IAlarmRow row)
            {
                object actual = row.FieldValue<object>(Field);
                // A NULL operand tests for null: "<>" means not null, and every other operator,
                // including "=", means null.
                if (Value == "NULL")
                {
                    bool isNull = actual == null || actual is DBNull;
                    return Operator == "<>" ? !isNull : isNull;
                }
                // Against a non-NULL operand, a null or DBNull field value fails every operator.
                if (actual == null || actual is DBNull)
                {
                    return false;
                }
                int compared;
                if (Operator == "LIKE")
                {
                    // Builds an anchored, case-insensitive pattern: % and * become ".*" and _
                    // becomes ".", so "AB%" gives "^AB.*$" and matches "abc". Regex.Escape turns *
                    // into "\*", which is why that escaped form is the one replaced.
                    string pattern = "^" + Regex.Escape(Text).Replace("%", ".*").Replace("_", ".").Replace("\\*", ".*") + "$";
                    return Regex.IsMatch(Convert.ToString(actual, CultureInfo.InvariantCulture), pattern, RegexOptions.IgnoreCase);
                }
                if (actual is DateTime)
                {
                    DateTime time;
                    // Date operands are read as universal time; text that does not parse makes the
                    // comparison false rather than throwing.
                    if (!DateTime.TryParse(Text, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out time))
                    {
                        return false;
                    }
                    compared = ((DateTime)actual).CompareTo(time);
                }
                else if (actual is string || actual is char)
                {
                    // Strings compare ordinally without case, so "b" > "A" holds.
                    compared = string.Compare(Convert.ToString(actual, CultureInfo.InvariantCulture), Text, StringComparison.OrdinalIgnoreCase);
                }
                else
                {
                    double number;
                    if (!double.TryParse(Text, NumberStyles.Float, CultureInfo.InvariantCulture, out number))
                    {
                        return false;
                    }
                    // Any other value compares as a double: a StateNumeric of 5 against "3" gives
                    // compared = 1, so ">" and ">=" hold; a non-numeric operand makes the
                    // comparison false.
                    compared = Convert.ToDouble(actual, CultureInfo.InvariantCulture).CompareTo(number);
                }
                switch (Operator)
                {
                    case "=": return compared == 0;
                    case "<>": return compared != 0;
                    case "<": return compared < 0;
                    case "<=": return compared <= 0;
                    case ">": return compared > 0;
                    case ">=": return compared >= 0;
                    // Operators outside this list, such as "!=", never match.
                    default: return false;
                }
            }
        }
    }

    /// <summary>
    /// Filters rows in memory by an alarm filter: its parsed row filter, its sort keys and its row limit.
    /// </summary>
    public interface IDataAccessFilterEngine
    {
        IAlarmFilter Filter { get; set; }

        PriorityType Priority { get; set; }

        AlarmError TrySetFilter(IAlarmFilter filter, bool isDataAccess);

        bool IsMatchingRow(IAlarmRow row);

        void FilterRows(IEnumerable<IAlarmRow> rows, out IEnumerable<IAlarmRow> matchedRows, out IEnumerable<IAlarmRow> removedRows, out ISet<int> availableRecords,
                        bool applyMaxRows, bool sortNeeded);

        int GetRecNo();

        DateTime GetRecordTime();

        IDataAccessFilterEngine Copy();
    }

    public class DataAccessFilterEngine : IDataAccessFilterEngine
    {
        private RowCondition _condition;
        private IAlarmFilter _filter;

        public IAlarmFilter Filter
        {
            get { return _filter; }
            set
            {
                // The setter re-parses on every assignment so the condition always follows the
                // filter; an empty or unparsable row filter leaves the condition null.
                _filter = value;
                _condition = value == null ? null : RowCondition.Parse(value.ParsedRowFilter);
            }
        }

        public PriorityType Priority { get; set; }

        public AlarmError TrySetFilter(IAlarmFilter filter, bool isDataAccess)
        {
            // Checks run in order: a null filter, then the filter's own error status returned as
            // it is, then the row filter's syntax; Filter and Priority change only when all pass,
            // and an empty row filter is accepted.
            if (filter == null)
            {
                return AlarmError.InvalidArgument;
            }
            if (filter.ErrorStatus != AlarmError.None)
            {
                return filter.ErrorStatus;
            }
            if (!string.IsNullOrWhiteSpace(filter.ParsedRowFilter) && RowCondition.Parse(filter.ParsedRowFilter) == null)
            {
                return AlarmError.ParseFailure;
            }
            Filter = filter;
            // A data access reads the one cache of all priorities, a count every priority cache.
            Priority = isDataAccess ? PriorityType.PriorityAll : PriorityType.BothClass;
            return AlarmError.None;
        }

        public bool IsMatchingRow(IAlarmRow row)
        {
            // The cluster list is checked before the row condition and compared without case; a
            // null or empty list lets every cluster through.
            if (_filter != null && _filter.ClusterNameList != null && _filter.ClusterNameList.Count > 0 &&
                !_filter.ClusterNameList.Contains(row.Cluster, StringComparer.OrdinalIgnoreCase))
            {
                return false;
            }
            // With no condition every row that passed the cluster check matches.
            return _condition == null || _condition.Matches(row);
        }

        public void FilterRows(IEnumerable<IAlarmRow> rows, out IEnumerable<IAlarmRow> matchedRows, out IEnumerable<IAlarmRow> removedRows, out ISet<int> availableRecords,
                               bool applyMaxRows, bool sortNeeded)
        {
            var matched = new List<IAlarmRow>();
            var removed = new List<IAlarmRow>();
            foreach (IAlarmRow row in rows ?? Enumerable.Empty<IAlarmRow>())
            {
                (IsMatchingRow(row) ? matched : removed).Add(row);
            }
            // Only the matched rows are sorted, and the sort happens before the row limit so the
            // rows kept are the first in filter order.
            if (sortNeeded && _filter != null && _filter.OrderbyKeyList != null)
            {
                matched.Sort((x, y) => DataAccessFilterEngineHelper.CompareDataRows(x, y, _filter.OrderbyKeyList, null));
            }
            // The record set is taken before the limit, so it also holds rows cut by MaxRows: with
            // 12 matches and MaxRows 10, matchedRows has 10 rows, the other 2 move to removedRows,
            // and availableRecords holds all 12 distinct record numbers.
            availableRecords = new HashSet<int>(matched.Select(r => r.RecNo));
            if (applyMaxRows && _filter != null && _filter.MaxRows > 0 && matched.Count > _filter.MaxRows)
            {
                removed.AddRange(matched.Skip(_filter.MaxRows));
                matched = matched.Take(_filter.MaxRows).ToList();
            }
            matchedRows = matched;
            removedRows = removed;
        }

        /// <summary>The record number the filter asks for (RECNO = n), else 0.</summary>
        public int GetRecNo()
        {
            int recNo;
            // Takes the first comparison on Id whatever its operator, so "Id > 5" also gives 5;
            // missing or non-integer text gives 0.
            var comparison = Find(AlarmFields.Id);
            return comparison != null && int.TryParse(comparison.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out recNo) ? recNo : 0;
        }

        /// <summary>The record time the filter names, else DateTime.MaxValue.</summary>
        public DateTime GetRecordTime()
        {
            DateTime time;
            var comparison = Find(AlarmFields.RecordTime);
            // As with the record number, the first RecordTime comparison is used whatever its
            // operator; a missing or unparsable time gives DateTime.MaxValue.
            return comparison != null && DateTime.TryParse(comparison.Text, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out time)
                ? time : DateTime.MaxValue;
        }

        public IDataAccessFilterEngine Copy()
        {
            // The copy shares the same filter object and builds its own condition through the
            // Filter setter.
            return new DataAccessFilterEngine { Filter = _filter, Priority = Priority };
        }

        private RowCondition.Comparison Find(AlarmFields field)
        {
            return _condition == null ? null : _condition.Comparisons().FirstOrDefault(c => c.Field == field);
        }
    }
}

namespace JaldeMex.AlmCommon.DataAccess
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// Translates a parsed row filter to an SQL condition over the alarm database: fields with a table
    /// become table.column comparisons; the cluster is decided here; fields computed on the client are
    /// left to the client (the condition on them holds in SQL).
    /// </summary>
    public class DataAccessFilterParser : IDataParser
    {
        /// <summary>
        /// Maps each model field to its database path; only fields whose path has a table are
        /// written into the SQL.
        /// </summary>
        private readonly IDictionary<AlarmFields, IDataPath> _translateFields;

        public DataAccessFilterParser(IDictionary<AlarmFields, IDataPath> translateFields, AlarmFields defaultField)
        {
            _translateFields = translateFields;
            DefaultField = defaultField;
        }

        public AlarmFields DefaultField { get; private set; }

        public AlarmError Parse(string parsedRowFilter, string clusterName, out HashSet<string> usedDatabaseFields, out HashSet<AlarmFields> usedClientFields, out string sqlClause)
        {
            // The out values are set before parsing so a caller gets empty sets and an empty
            // clause even on ParseFailure, which includes an empty filter.
            usedDatabaseFields = new HashSet<string>();
            usedClientFields = new HashSet<AlarmFields>();
            sqlClause = string.Empty;
            RowCondition condition = RowCondition.Parse(parsedRowFilter);
            if (condition == null)
            {
                return AlarmError.ParseFailure;
            }
            // Locals hold the sets because a lambda cannot capture out parameters.
            var databaseFields = usedDatabaseFields;
            var clientFields = usedClientFields;
            sqlClause = RowCondition.ToSql(condition, comparison =>
            {
                // Every compared field is recorded as a client field, including those also
                // translated into SQL.
                clientFields.Add(comparison.Field);
                if (comparison.Field == AlarmFields.Cluster)
                {
                    bool same = string.Equals(comparison.Text, clusterName, StringComparison.OrdinalIgnoreCase);
                    // Cluster conditions are settled against this connection's cluster: with
                    // clusterName "A", "Cluster <> 'B'" gives same = false, negated to "1=1";
                    // operators other than "<>" are treated as equality.
                    return (comparison.Operator == "<>" ? !same : same) ? "1=1" : "1=0";
                }
                IDataPath path;
                if (!_translateFields.TryGetValue(comparison.Field, out path) || !path.HasTable)
                {
                    // A field with no table path gives "1=1", so it does not restrict the SQL and
                    // is left to the client-side filtering.
                    return "1=1";
                }
                // The first name of the path is the column, and it is recorded among the database
                // fields the query uses.
                string column = path.NameList.First();
                databaseFields.Add(column);
                return ComparisonToSql(comparison, column);
            });
            return AlarmError.None;
        }

        internal virtual string ComparisonToSql(RowCondition.Comparison comparison, string column)
        {
            if (comparison.Value == "NULL")
            {
                // NULL becomes IS NULL, or IS NOT NULL for "<>"; any other value is written
                // exactly as it appears in the parsed filter.
                return column + (comparison.Operator == "<>" ? " IS NOT NULL" : " IS NULL");
            }
            return column + " " + comparison.Operator + " " + comparison.Value;
        }
    }
}

namespace JaldeMex.AlmCommon
{
    using System.Collections.Generic;
    using JaldeMex.AlmCommon.DataAccess;

    /// <summary>
    /// Parser for SOE historic key queries: conditions on the key field become the range markers $0$
    /// (lower bound) and $1$ (upper bound) that the query substitutes per index block.
    /// </summary>
    public class SoeKeyDataAccessFilterParser : DataAccessFilterParser
    {
        public SoeKeyDataAccessFilterParser(IDictionary<AlarmFields, IDataPath> translateFields, AlarmFields keyField)
            : base(translateFields, keyField)
        {
        }

        internal override string ComparisonToSql(RowCondition.Comparison comparison, string column)
        {
            // Only the key field is rewritten: an operator beginning with ">" gives "$0$" and one
            // beginning with "<" gives "$1$", so "Key >= 100 AND Key < 200" becomes "($0$ AND
            // $1$)".
            if (comparison.Field == DefaultField && (comparison.Operator.StartsWith(">") || comparison.Operator.StartsWith("<")))
            {
                return comparison.Operator.StartsWith(">") ? "$0$" : "$1$";
            }
            return base.ComparisonToSql(comparison, column);
        }
    }

    /// <summary>
    /// Parser for current-alarm-extension key queries.
    /// </summary>
    public class CaeKeyDataAccessFilterParser : DataAccessFilterParser
    {
        /// <summary>
        /// Adds no translation of its own; the key field becomes the base DefaultField and every
        /// comparison goes through the base parser.
        /// </summary>
        public CaeKeyDataAccessFilterParser(IDictionary<AlarmFields, IDataPath> translateFields, AlarmFields keyField)
            : base(translateFields, keyField)
        {
        }
    }
}
