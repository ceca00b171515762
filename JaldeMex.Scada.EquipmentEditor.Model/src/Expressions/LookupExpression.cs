/*
 * Holds an array lookup written as {array[param]}. ArrayName is the text before the bracket and
 * ParamName the text inside it.
 */
namespace JaldeMex.Scada.EquipmentEditor.Model.Expressions
{
    public class LookupExpression : TagGenExpression
    {
        public LookupExpression(string front, string content)
        {
            ArrayName = front;
            ParamName = content;
        }

        public string ArrayName
        {
            get;
            // Code in the same assembly can rename the array; ParamName is fixed once constructed.
            internal set;
        }

        public string ParamName
        {
            get;
            private set;
        }

        public override string ToString()
        {
            return '{' + ArrayName + '[' + ParamName + ']' + '}';
        }
    }
}
