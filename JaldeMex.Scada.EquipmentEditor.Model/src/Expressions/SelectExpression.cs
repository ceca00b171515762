/*
 * FunctionExpression.Create returns this for names starting with Select.
 */
namespace JaldeMex.Scada.EquipmentEditor.Model.Expressions
{
    public class SelectExpression : FunctionExpression
    {
        public SelectExpression(string name, string[] args)
            : base(name, args)
        {
        }
    }
}
