/*
 * Computes a checksum for an expression tree by adding the hash codes of each non-null constant it
 * visits. A collection constant contributes the sum of its items' hash codes, recursing into
 * nested collections.
 */
using System.Collections;
using System.Linq.Expressions;

using Remotion.Linq.Parsing;

namespace JaldeMex.SCADASystem.Querayble;

internal class ExpressionChecksumCalculator : RelinqExpressionVisitor
{
    private long checksum;

    public long Calculate(Expression expression)
    {
        // The field is reset first because one instance may be reused for several expressions.
        checksum = 0;
        Visit(expression);
        return checksum;
    }

    public override Expression Visit(Expression? node)
    {
        if (node is ConstantExpression constantExpression)
        {
            // A string constant is itself IEnumerable, so at this level it is summed per
            // character, while strings found inside collections are hashed whole.
            if (constantExpression.Value is IEnumerable enumerable)
            {
                checksum += GetChecksumForCollection(enumerable);
            }
            else if (constantExpression.Value != null)
            {
                checksum += constantExpression.Value.GetHashCode();
            }
        }

        return base.Visit(node);
    }

    private long GetChecksumForCollection(IEnumerable collection)
    {
        long ret = 0;
        foreach (var item in collection)
        {
            if (item is IEnumerable enumerable && !(item is string))
            {
                ret += GetChecksumForCollection(enumerable);
            }
            else if (item != null)
            {
                ret += item.GetHashCode();
            }
        }

        return ret;
    }
}
