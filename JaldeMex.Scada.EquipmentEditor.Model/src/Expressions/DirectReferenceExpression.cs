/*
 * Models a braced reference written as {parent} or {parent.child}. The constructor splits the text
 * on dots into a parent name and an optional child name.
 */
using System;

namespace JaldeMex.Scada.EquipmentEditor.Model.Expressions
{
    public class DirectReferenceExpression : TagGenExpression
    {
        public DirectReferenceExpression(string referenceExpression)
        {
            // Null, empty or whitespace-only text all throw ArgumentNullException.
            if (string.IsNullOrWhiteSpace(referenceExpression))
            {
                throw new ArgumentNullException("referenceExpression");
            }

            var lookup = referenceExpression.Split('.');
            // "motor.speed" splits into ["motor","speed"] and is accepted, while "a.b.c" splits
            // into three parts and throws.
            if (lookup.Length > 2)
            {
                throw new ArgumentException("Found more than one level of nested referencing.");
            }
            
            ReferenceExpression = referenceExpression;
            ParentName = lookup[0];
            ChildName = lookup.Length == 2 ? lookup[1] : null;
        }

        public string ReferenceExpression { get; private set; }

        public string ParentName { get; private set; }

        public string ChildName { get; private set; }

        public override string ToString()
        {
            // Puts the stored text back inside braces, so "motor.speed" prints as {motor.speed}.
            return '{' + ReferenceExpression + '}';
        }
    }
}
