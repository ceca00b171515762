/*
 * Empty base type shared by the direct, lookup and function expressions.
 */
namespace JaldeMex.Scada.EquipmentEditor.Model.Expressions
{
    public class TagGenExpression
    {
        
    }
}
