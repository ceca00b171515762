using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace JaldeMex.ExpressionParser
{
    /// <summary>
    /// Variable tags are the tables whose records other records name inside expressions; the NAME field
    /// is what the expressions refer to.
    /// </summary>
    public static class Variable
    {
        private static readonly Dictionary<string, string> ExpressionFields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "variable", "NAME" },
        };

        public static bool IsExpressionEntity(string entityDefinitionRef)
        {
            return entityDefinitionRef != null && ExpressionFields.ContainsKey(entityDefinitionRef);
        }

        /// <summary>The field expressions use to name a record of this table, or empty where the table owns its fields.</summary>
        public static string GetExpressionField(string entityDefinitionRef)
        {
            return entityDefinitionRef != null && ExpressionFields.TryGetValue(entityDefinitionRef, out string field) ? field : string.Empty;
        }
    }

    /// <summary>
    /// Finds variable names in expressions such as <c>PUMP1_RUN AND Cluster2.LEVEL &gt; 10</c>: a name may
    /// carry a cluster prefix; string literals are skipped.
    /// </summary>
    public class VariableParser
    {
        private static readonly Regex Token = new Regex("\"[^\"]*\"|'[^']*'|(?<name>[A-Za-z_][A-Za-z0-9_\\\\]*(\\.[A-Za-z_][A-Za-z0-9_\\\\]*)?)", RegexOptions.Compiled);

        /// <summary>
        /// True when <paramref name="expression"/> names the variable <paramref name="variableName"/> of the
        /// cluster in view (<paramref name="lookAtCluster"/>; empty means any): a prefixed name must give that
        /// cluster; an unprefixed one counts when the record's cluster is empty or is that cluster.
        /// </summary>
        public bool Match(string entityDefinitionRef, string entityCluster, string lookAtCluster, string expression, string variableName, IList<string> clusters)
        {
            return this.Find(entityCluster, lookAtCluster, expression, variableName).Any();
        }

        /// <summary>
        /// <paramref name="expression"/> with each name that <see cref="Match"/> counts changed to
        /// <paramref name="newName"/>; a cluster prefix stays.
        /// </summary>
        public string Replace(string entityCluster, string lookAtCluster, string expression, string variableName, string newName)
        {
            foreach (int index in this.Find(entityCluster, lookAtCluster, expression, variableName).Reverse())
            {
                expression = expression.Remove(index, variableName.Length).Insert(index, newName);
            }

            return expression;
        }

        /// <summary>Where the names that <see cref="Match"/> counts start, cluster prefix left out.</summary>
        private IEnumerable<int> Find(string entityCluster, string lookAtCluster, string expression, string variableName)
        {
            if (string.IsNullOrEmpty(expression) || string.IsNullOrEmpty(variableName))
            {
                yield break;
            }

            foreach (Match match in Token.Matches(expression))
            {
                Group name = match.Groups["name"];
                if (!name.Success)
                {
                    continue;
                }

                string text = name.Value;
                int dot = text.IndexOf('.');
                string cluster = dot < 0 ? null : text.Substring(0, dot);
                string tag = dot < 0 ? text : text.Substring(dot + 1);
                if (!tag.Equals(variableName, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                if (cluster == null)
                {
                    if (string.IsNullOrEmpty(lookAtCluster) || string.IsNullOrEmpty(entityCluster) || entityCluster.Equals(lookAtCluster, StringComparison.OrdinalIgnoreCase))
                    {
                        yield return name.Index;
                    }
                }
                else if (string.IsNullOrEmpty(lookAtCluster) || cluster.Equals(lookAtCluster, StringComparison.OrdinalIgnoreCase))
                {
                    yield return name.Index + dot + 1;
                }
            }
        }
    }
}
