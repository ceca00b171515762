/*
 * A function expression whose first three arguments are the source parameter, the value separator
 * and the parameter separator. Only the first character of each separator is kept.
 */
using System;
using System.Text.RegularExpressions;

namespace JaldeMex.Scada.EquipmentEditor.Model.Expressions
{
    public class ToPropertyExpression : FunctionExpression
    {
        private static readonly Regex _paramNameRegex = new Regex(@"\{?(?<name>[\w\d]+)\}?", RegexOptions.Compiled);

        public ToPropertyExpression(string name, string[] paramList)
            : base(name , paramList)
        {
            // Fewer than three arguments, or an empty separator, makes these index lookups throw.
            // Inside FieldValueParser that turns Parse into false.
            SourceParameter = paramList[0];
            ValueSeparator = paramList[1][0];
            ParamSeparator = paramList[2][0];
        }

        public string SourceParameter { get; private set; }

        public char ValueSeparator { get; private set; }

        public char ParamSeparator { get; private set; }

        public override string GetSourceParameterName()
        {
            // The match takes the first run of word characters. "{equipment}" yields "equipment",
            // and "equipment.param_list" also yields "equipment".
            var match = _paramNameRegex.Match(SourceParameter);
            if (!match.Success)
                throw new ArgumentException("Cannot parse source parameter name");
            return match.Groups["name"].Value;
        }
    }
}
