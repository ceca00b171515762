using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace JaldeMex.CtDraw.Composition
{
    /// <summary>
    /// Encapsulates the naming rule for a property
    /// </summary>
    public class NamingRule
    {
        /// <summary>
        /// Matches text holding exactly two '?' with at least one character between them, such as
        /// "a?b?c". Such input passes every naming rule without further checks.
        /// </summary>
        private static Regex genieAssociation = new Regex("^[^\\?]*\\?[^?]+\\?[^\\?]*$", RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// <summary>
        /// Initializes an instance of NamingRule with the specified name
        /// </summary>
        /// <param name="name">The name to initialize the naming rule with</param>
        /// <remarks>This constructor is only used for NamingRuleNone instance</remarks>
        private NamingRule(string name)
        {
            Name = name;
            Regex = null;
        }
        /// <summary>
        /// Initializes an instance of NamingRule with the specified name and its regex
        /// </summary>
        /// <param name="name">The name of the naming rule</param>
        /// <param name="regex">The regex of the naming rule</param>
        private NamingRule(string name, Regex regex)
        {
            Name = name;
            Regex = regex;
        }

        static NamingRule()
        {
            // Order matters: a name the tag pattern accepts is also shaped like equipment, so tag
            // has to be tested first.
            NamingRules = new List<NamingRule>
            {
                // Tag naming rule has to be added first, as the string_literal format for tag is a subset of equipment
                new NamingRule(TagLabel, new Regex(@"^[\p{L}\p{M}\p{Nd}_]\.?(?>[\p{L}\p{M}\p{Nd}_\\]{1,63}\.{1})*[\p{L}\p{M}\p{Nd}_\\]{1,63}$", RegexOptions.Compiled | RegexOptions.CultureInvariant)),
                new NamingRule(EquipmentLabel, new Regex(@"^[\p{L}\p{M}_]\.?(?>[\p{L}\p{M}\p{Nd}_\\]{1,63}\.{1})*[\p{L}\p{M}\p{Nd}_\\]{1,63}$", RegexOptions.Compiled | RegexOptions.CultureInvariant))
            };
            // NoRule has no regex. IsMatch never reaches Regex for it, because only Equipment and
            // Tag use the regex.
            NoRule = new NamingRule(NoneLabel);
        }

        /// <summary>
        /// Gets the naming rule for an equipment
        /// </summary>
        public static string EquipmentLabel
        {
            get
            {
                return "Equipment";
            }
        }
        /// <summary>
        /// Gets the list of naming rules
        /// </summary>
        public static IList<NamingRule> NamingRules { get; private set; }
        /// <summary>
        /// Gets the naming rule instance to present "None"
        /// </summary>
        public static NamingRule NoRule { get; private set; }
        /// <summary>
        /// Gets the naming rule for a tag
        /// </summary>
        public static string TagLabel
        {
            get
            {
                return "Tag";
            }
        }
        /// <summary>
        /// Gets the naming rule name for "None"
        /// </summary>
        public static string NoneLabel
        {
            get
            {
                return "None";
            }
        }
        /// <summary>
        /// Gets the name of the naming rule
        /// </summary>
        public string Name { get; private set; }

        /// <summary>
        /// Gets the regex of the naming rule
        /// </summary>
        private Regex Regex { get; set; }

        /// <summary>
        /// Determines whether the specified input is matched by the naming rule, with the reason if this is a failure
        /// </summary>
        /// <param name="input">The input to determine whether it's matched or not</param>
        /// <param name="error">The error reason of this match failure</param>
        /// <returns>Whether the specified input is matched by the naming rule</returns>
        public bool IsMatch(string input, out string error)
        {
            error = string.Empty;
            if (genieAssociation.IsMatch(input))
            {
                return true;
            }
            if (Name == EquipmentLabel)
            {
                // 14 or more dots means 15 or more levels, which are rejected before the regex is
                // tried.
                if (input.Count(c => c == '.') >= 14)
                {
                    error = Resources.ParameterGrid_NamingRuleEquipmentTooManyLevelsError_Label;
                    return false;
                }
                char[] splitDot = { '.' };
                // Empty parts are dropped, so a trailing dot such as "Host." does not fail the
                // length check here; the regex still rejects it.
                var parts = input.Split(splitDot, System.StringSplitOptions.RemoveEmptyEntries); // Scenario: Host.
                foreach (var part in parts)
                {
                    // Matches the 63-character limit on each segment in the pattern, but gives a
                    // specific error message.
                    if (part.Length > 63)
                    {
                        error = Resources.ParameterGrid_NamingRuleEquipmentNameTooLongError_Label;
                        return false;
                    }
                }
                if (!Regex.IsMatch(input))
                {
                    error = Resources.ParameterGrid_NamingRuleEquipmentRegexError_Label;
                    return false;
                }
            }
            else if (Name == TagLabel)
            {
                // A tag allows at most one dot, which separates the cluster prefix from the tag
                // name.
                if (input.Count(c => c == '.') > 1)
                {
                    error = Resources.ParameterGrid_NamingRuleTagMultipleClusterError_Label;
                    return false;
                }
                if (!Regex.IsMatch(input))
                {
                    error = Resources.ParameterGrid_NamingRuleTagRegexError_Label;
                    return false;
                }
            }

            // Names other than Equipment and Tag, including None, accept any input.
            return true;
        }
    }
}
