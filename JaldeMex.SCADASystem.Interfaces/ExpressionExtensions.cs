/*
 * Pulls filters and sort keys out of expression trees over IEntity queries. GetQueryCalls walks a
 * call chain from the outermost operator back to its source and returns the calls in the order
 * they apply. GetPropertyFilters and GetSortValues pick the Where and OrderBy/ThenBy calls from
 * that list and unquote their lambdas. For sorting, BoundPropertyFinder then reports which field
 * each key lambda reads.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Linq.Expressions;

namespace JaldeMex.SCADASystem
{
    /// <summary>
    /// Reads the filters and sort orders out of a query expression built over the entities of a grid:
    /// a chain of Where / OrderBy / ThenBy calls whose lambdas each read one field.
    /// </summary>
    public static class EntityExpressionExtensions
    {
        public static IEnumerable<IEntity> FilterEntities(this Expression<Predicate<IEntity>> predicate, IEnumerable<IEntity> source)
        {
            // The predicate is compiled once per call; the Where is deferred, so the source is
            // only read when the result is enumerated.
            Predicate<IEntity> condition = predicate.Compile();
            return source.Where(entity => condition(entity));
        }

        /// <summary>
        /// The conditions of every Where call (or of the expression itself when it is a lambda), with
        /// conjunctions split so that each condition stands alone.
        /// </summary>
        public static IEnumerable<LambdaExpression> GetPropertyFilters(this Expression expression)
        {
            if (expression is LambdaExpression lambda)
            {
                return SplitConjunctions(lambda);
            }

            // Only two-argument Where calls count, and an argument that is not a lambda after
            // unquoting is dropped.
            return GetQueryCalls(expression)
                .Where(call => call.Method.Name == "Where" && call.Arguments.Count == 2)
                .Select(call => StripQuotes(call.Arguments[1]))
                .Where(condition => condition != null)
                .SelectMany(SplitConjunctions);
        }

        /// <summary>Reports each ordering of the query, first key first, as (field, ascending).</summary>
        public static void GetSortValues(this Expression expression, Action<string, bool> sortValue)
        {
            foreach (var call in GetQueryCalls(expression))
            {
                string name = call.Method.Name;
                if (call.Arguments.Count == 2 && (name.StartsWith("OrderBy", StringComparison.Ordinal) || name.StartsWith("ThenBy", StringComparison.Ordinal)))
                {
                    string field = StripQuotes(call.Arguments[1])?.GetBoundProperty();
                    if (!string.IsNullOrEmpty(field))
                    {
                        // OrderByDescending and ThenByDescending report false; OrderBy and ThenBy
                        // report true.
                        sortValue(field, !name.EndsWith("Descending", StringComparison.Ordinal));
                    }
                }
            }
        }

        /// <summary>
        /// The field the lambda reads from its parameter: a dynamic member (entity.NAME), a property, or
        /// the entity indexer with a constant name (entity["NAME"]). Null when there is none.
        /// </summary>
        public static string GetBoundProperty(this LambdaExpression lambda)
        {
            var finder = new BoundPropertyFinder(lambda.Parameters);
            finder.Visit(lambda.Body);
            return finder.Property;
        }

        private static List<MethodCallExpression> GetQueryCalls(Expression expression)
        {
            var calls = new List<MethodCallExpression>();
            var current = expression;
            // Follows the first argument, the source of each operator; the walk stops at the first
            // node that is not a call with arguments, such as the constant holding the source.
            while (current is MethodCallExpression call && call.Arguments.Count > 0)
            {
                calls.Add(call);
                current = call.Arguments[0];
            }

            // For source.Where(a).OrderBy(b).ThenBy(c) the walk meets ThenBy, OrderBy, Where;
            // reversing gives Where, OrderBy, ThenBy, the order in which they apply.
            calls.Reverse();
            return calls;
        }

        private static LambdaExpression StripQuotes(Expression expression)
        {
            // Queryable operators wrap their lambdas in Quote nodes; every level of quoting is
            // removed, and a non-lambda gives null.
            while (expression.NodeType == ExpressionType.Quote)
            {
                expression = ((UnaryExpression)expression).Operand;
            }

            return expression as LambdaExpression;
        }

        private static IEnumerable<LambdaExpression> SplitConjunctions(LambdaExpression lambda)
        {
            var parts = new List<Expression>();
            var pending = new Stack<Expression>();
            pending.Push(lambda.Body);
            while (pending.Count > 0)
            {
                var part = pending.Pop();
                if (part.NodeType == ExpressionType.AndAlso)
                {
                    // Right is pushed before Left so that Left pops first: a && (b && c) yields a,
                    // b, c in source order, while OrElse and other nodes stay whole.
                    pending.Push(((BinaryExpression)part).Right);
                    pending.Push(((BinaryExpression)part).Left);
                }
                else
                {
                    parts.Add(part);
                }
            }

            // Each part is rebuilt with the original delegate type and parameters, so it can be
            // compiled on its own.
            return parts.Select(part => Expression.Lambda(lambda.Type, part, lambda.Parameters));
        }

        private sealed class BoundPropertyFinder : ExpressionVisitor
        {
            private readonly IReadOnlyCollection<ParameterExpression> parameters;

            public BoundPropertyFinder(IReadOnlyCollection<ParameterExpression> parameters)
            {
                this.parameters = parameters;
            }

            public string Property { get; private set; }

            public override Expression Visit(Expression node)
            {
                // Once a field is found, descent stops and nodes come back unchanged, so the first
                // match in visiting order wins; for entity.A == entity.B that is A.
                return this.Property == null ? base.Visit(node) : node;
            }

            protected override Expression VisitDynamic(DynamicExpression node)
            {
                if (node.Binder is GetMemberBinder binder && node.Arguments.Count == 1 && this.IsParameter(node.Arguments[0]))
                {
                    this.Property = binder.Name;
                    return node;
                }

                return base.VisitDynamic(node);
            }

            protected override Expression VisitMember(MemberExpression node)
            {
                // For entity.X.Y the outer member's owner is not the parameter, so the base visit
                // reaches the inner member and X is reported; static members have a null owner and
                // are skipped.
                if (node.Expression != null && this.IsParameter(node.Expression))
                {
                    this.Property = node.Member.Name;
                    return node;
                }

                return base.VisitMember(node);
            }

            protected override Expression VisitMethodCall(MethodCallExpression node)
            {
                // Matches the indexer called with a constant string, entity["NAME"]; an integer
                // index such as entity[0] does not match.
                if (node.Method.Name == "get_Item" && node.Object != null && this.IsParameter(node.Object)
                    && node.Arguments.Count == 1 && node.Arguments[0] is ConstantExpression constant && constant.Value is string name)
                {
                    this.Property = name;
                    return node;
                }

                return base.VisitMethodCall(node);
            }

            private bool IsParameter(Expression expression)
            {
                // Casts are looked through, so ((IEntity)e) and (e as IEntity) still count; only
                // the lambda's own parameters qualify.
                while (expression.NodeType == ExpressionType.Convert || expression.NodeType == ExpressionType.TypeAs)
                {
                    expression = ((UnaryExpression)expression).Operand;
                }

                return expression is ParameterExpression parameter && this.parameters.Contains(parameter);
            }
        }
    }
}
