using System.Linq;
using System.Linq.Expressions;

namespace JaldeMex.SCADASystem
{
    /// <summary>Reads the paging and counting of a LINQ query over a repository.</summary>
    public static class QueryExpressionExtensions
    {
        /// <summary>True when the query ends in Count() or LongCount().</summary>
        public static bool IsCount(this Expression expression)
        {
            return expression is MethodCallExpression call && call.Method.DeclaringType == typeof(Queryable)
                && (call.Method.Name == nameof(Queryable.Count) || call.Method.Name == nameof(Queryable.LongCount));
        }

        /// <summary>The query without its Skip(n); n, or 0 when there is none.</summary>
        public static Expression GetSkipValue(this Expression expression, out int skip)
        {
            var remover = new PagingRemover(nameof(Queryable.Skip), 0);
            var result = remover.Visit(expression);
            skip = remover.Value;
            return result;
        }

        /// <summary>The query without its Take(n); n, or int.MaxValue when there is none.</summary>
        public static Expression GetTakeValue(this Expression expression, out int take)
        {
            var remover = new PagingRemover(nameof(Queryable.Take), int.MaxValue);
            var result = remover.Visit(expression);
            take = remover.Value;
            return result;
        }

        private sealed class PagingRemover : ExpressionVisitor
        {
            private readonly string methodName;

            public PagingRemover(string methodName, int defaultValue)
            {
                this.methodName = methodName;
                this.Value = defaultValue;
            }

            public int Value { get; private set; }

            protected override Expression VisitMethodCall(MethodCallExpression node)
            {
                if (node.Method.DeclaringType == typeof(Queryable) && node.Method.Name == this.methodName && node.Arguments[1] is ConstantExpression constant)
                {
                    this.Value = (int)constant.Value;
                    return this.Visit(node.Arguments[0]);
                }

                return base.VisitMethodCall(node);
            }
        }
    }
}
