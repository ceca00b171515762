using System.Linq.Expressions;

using Remotion.Linq.Clauses.Expressions;
using Remotion.Linq.Parsing;

namespace JaldeMex.SCADASystem.Querayble;

internal class QuerySourceReferenceTransformer : RelinqExpressionVisitor
{
    private readonly Expression querySourceExpression;

    public QuerySourceReferenceTransformer(Expression querySourceExpression)
    {
        this.querySourceExpression = querySourceExpression;
    }

    public Expression Transform(Expression? expression)
    {
        return Visit(expression);
    }

    public override Expression? Visit(Expression? node)
    {
        if (node is QuerySourceReferenceExpression)
        {
            // The replacement is returned as it is: visiting it would replace a reference it holds
            // with itself again, without end.
            return this.querySourceExpression;
        }

        return base.Visit(node);
    }
}
