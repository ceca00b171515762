/*
 * FunctionExpression.Create returns this for names starting with Split.
 */
namespace JaldeMex.Scada.EquipmentEditor.Model.Expressions
{
    public class SplitExpression : FunctionExpression
    {
        public SplitExpression(string name, string[] args)
            : base(name, args)
        {
        }
    }
}
