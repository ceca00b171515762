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
            // The replacement is itself visited, so references nested inside it are replaced as
            // well.
            return Visit(this.querySourceExpression);
        }

        return base.Visit(node);
    }
}
