/*
 * Models a named function call with string arguments. Create picks a subclass by a
 * case-insensitive prefix of the type text: ToProperty first, then Split, then Select. Any other
 * prefix gives a plain FunctionExpression.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace JaldeMex.Scada.EquipmentEditor.Model.Expressions
{
    public class FunctionExpression : TagGenExpression
    {
        private readonly string _name;
        private readonly string[] _paramList;
        
        public FunctionExpression(string name, string[] paramList)
        {
            _name = name;
            _paramList = paramList;
        }

        public string Name { get { return _name; } }
        
        /// <summary>
        /// Only overrides return a name; the base type always throws.
        /// </summary>
        public virtual string GetSourceParameterName()
        {
            throw new NotSupportedException("This function expression does not have source parameter name");
        }

        public string[] Params { get { return _paramList; } }

        public static FunctionExpression Create(string type, string name, IEnumerable<string> functionArgs)
        {
            // StartsWith matches prefixes, so a name such as "Splitter" also yields a
            // SplitExpression.
            bool isToProperty = type.StartsWith("ToProperty", StringComparison.InvariantCultureIgnoreCase);
            bool isSplit = type.StartsWith("Split", StringComparison.InvariantCultureIgnoreCase);
            bool isSelect = type.StartsWith("Select", StringComparison.InvariantCultureIgnoreCase);

            if (isToProperty)
            {
                return new ToPropertyExpression(name, functionArgs.ToArray());
            }
            if (isSplit)
            {
                return new SplitExpression(name, functionArgs.ToArray());
            }
            if (isSelect)
            {
                return new SelectExpression(name, functionArgs.ToArray());
            }

            return new FunctionExpression(name, functionArgs.ToArray());
        }

        public override string ToString()
        {
            // Every argument is put back in single quotes. Name Split with ["a", ","] prints
            // {Split('a',',')}.
            return '{' + Name + '(' + string.Join(",", Params.Select(p => '\'' + p + '\'')) + ")}";
        }
    }
}
