/*
 * Checks re-linq query model clauses over IEntity sources against fixed whitelists and extracts
 * what the data layer needs: the field names a where clause reads, the sort fields with their
 * directions, the single field a select projects, and a skip/take pair. A field access is
 * recognised only as the IEntity indexer called on the query source with a string constant, as in
 * e["DRIVER"]. Where clauses are walked recursively, and any node kind, constant type or method
 * outside the whitelists raises EntityQueryException. The method whitelist is built once by
 * reflection and shared by all instances.
 */
namespace JaldeMex.SCADASystem
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Linq.Expressions;
    using System.Reflection;
    using Remotion.Linq.Clauses;
    using Remotion.Linq.Clauses.Expressions;
    using Remotion.Linq.Clauses.ResultOperators;

    internal class EntityExpressionParser : IQueryModelExpressionParser
    {
        /// <summary>
        /// Types allowed for constants and parameters and as type arguments of the generic
        /// collections below; every method reflection reports for them is also allowed in a where
        /// clause.
        /// </summary>
        private static readonly Type[] supportedVariableTypes = new[]
                                                                    {
                                                                        typeof(short),
                                                                        typeof(ushort),
                                                                        typeof(int),
                                                                        typeof(uint),
                                                                        typeof(long),
                                                                        typeof(ulong),
                                                                        typeof(float),
                                                                        typeof(double),
                                                                        typeof(bool),
                                                                        typeof(string),
                                                                        typeof(StringComparison),
                                                                        typeof(System.Globalization.CultureInfo),
                                                                        typeof(IEntity),
                                                                        typeof(IError)
                                                                    };

        /// <summary>
        /// Open generic collection definitions; a constant or parameter of a constructed type
        /// passes only if its definition is listed here and all its type arguments are in
        /// supportedVariableTypes.
        /// </summary>
        private static readonly Type[] supportedGenericTypes = new[]
                                                                   {
                                                                       typeof(List<>),
                                                                       typeof(LinkedList<>),
                                                                       typeof(SortedList<,>),
                                                                       typeof(HashSet<>),
                                                                       typeof(SortedSet<>),
                                                                       typeof(Queue<>),
                                                                       typeof(Stack<>),
                                                                       typeof(Dictionary<,>),
                                                                       typeof(SortedDictionary<,>)
                                                                   };

        /// <summary>
        /// Name the C# compiler gives an indexer's getter, which is how e["Name"] appears as a
        /// method call in an expression tree.
        /// </summary>
        private const string EntityIndexerMethodName = "get_Item";

        /// <summary>
        /// Built on first use and then reused; holds the methods of Enumerable and of every listed
        /// type, with generic methods in their open definition form, which is what
        /// IsSupportedMethod compares against.
        /// </summary>
        private static Lazy<IEnumerable<MethodInfo>> supportedMethods = new Lazy<IEnumerable<MethodInfo>>(() =>
                                                                                                              typeof(Enumerable).GetRuntimeMethods()
                                                                                                                  .Concat(supportedVariableTypes.SelectMany(type => type.GetRuntimeMethods()))
                                                                                                                  .Concat(supportedGenericTypes.SelectMany(type => type.GetRuntimeMethods()))
                                                                                                                  .ToList());

        public ICollection<string> ParseWhereClause(WhereClause whereClause)
        {
            // The set ignores case, so e["Driver"] and e["DRIVER"] in one predicate produce a
            // single entry.
            var usedFields = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            ParseWhereExpression(whereClause.Predicate, usedFields);

            return usedFields;
        }

        public ICollection<SortDefinition> ParseOrderByClause(OrderByClause orderByClause)
        {
            var orderByFields = new List<SortDefinition>();
            foreach (var ordering in orderByClause.Orderings)
            {
                var fieldName = ParseOrderByExpression(ordering.Expression);
                // Asc maps to true and any other direction to false.
                orderByFields.Add(new SortDefinition(fieldName, (ordering.OrderingDirection == OrderingDirection.Asc)));
            }

            return orderByFields;
        }

        public string ParseSelectClause(SelectClause selectClause)
        {
            // Returns string.Empty when the whole entity is selected rather than one field.
            return ParseSelectExpression(selectClause.Selector);
        }

        /// <summary>
        /// Result operators arrive in query order, so each check below sees only the operators
        /// already accepted before it.
        /// </summary>
        public Tuple<int, int> ParseResultOperators(IEnumerable<ResultOperatorBase> resultOperators)
        {
            var operators = new List<ResultOperatorBase>();

            foreach (var resultOperator in resultOperators)
            {
                // Skip may appear any number of times, as long as no Take came before it.
                if (resultOperator is SkipResultOperator)
                {
                    if (operators.OfType<TakeResultOperator>().Any())
                    {
                        throw new EntityQueryException("Skip() after Take() is not allowed");
                    }

                    operators.Add(resultOperator);
                }
                else if (resultOperator is TakeResultOperator)
                {
                    if (operators.OfType<TakeResultOperator>().Any())
                    {
                        throw new EntityQueryException("Multiple Take() is not allowed");
                    }

                    operators.Add(resultOperator);
                }
                else if (resultOperator is CountResultOperator)
                {
                    if (operators.OfType<CountResultOperator>().Any())
                    {
                        throw new EntityQueryException("Multiple Count() is not allowed");
                    }

                    // Count must come before any Skip or Take; one placed after them is rejected
                    // here.
                    if (operators.OfType<SkipResultOperator>().Any() || operators.OfType<TakeResultOperator>().Any())
                    {
                        throw new EntityQueryException("Count() mixed with Skip or Take is not supported.");
                    }

                    operators.Add(resultOperator);
                }
                else
                {
                    // Any other result operator, such as First or Any, is rejected.
                    throw new EntityQueryException("Unsupported result operator. Only Skip / Take / Count are supported.", resultOperator);
                }
            }

            // Several Skips add up, and a missing Take means no limit: Skip(5).Skip(3).Take(10)
            // gives (8, 10), while a lone Count() gives (0, int.MaxValue).
            var skip = operators.OfType<SkipResultOperator>().Sum(skipOperator => skipOperator.GetConstantCount());
            var take = int.MaxValue;
            var takeOperator = operators.OfType<TakeResultOperator>().FirstOrDefault();
            if (takeOperator != null)
            {
                take = takeOperator.GetConstantCount();
            }

            return Tuple.Create(skip, take);
        }

        /// <summary>
        /// Recursively visits a where predicate, adding each field name read through the entity
        /// indexer to usedFields and throwing EntityQueryException at the first node it does not
        /// allow.
        /// </summary>
        private static void ParseWhereExpression(Expression expression, HashSet<string> usedFields)
        {
            // Check if binary expression
            if (expression is BinaryExpression)
            {
                var binaryExpression = (BinaryExpression)expression;

                // Parse left side of the binary operator
                ParseWhereExpression(binaryExpression.Left, usedFields);

                // By this point the left side has been visited, even for a node the default branch
                // below rejects.
                switch (binaryExpression.NodeType)
                {
                    case ExpressionType.AndAlso:
                    case ExpressionType.OrElse:
                        ParseWhereExpression(binaryExpression.Right, usedFields);
                        break;

                    // Comparison and Add nodes visit their right side only when it is not a
                    // constant, so a constant right operand is accepted without its type being
                    // checked, while a constant on the left goes through the constant branch and
                    // is checked.
                    case ExpressionType.Add:
                    case ExpressionType.Equal:
                    case ExpressionType.GreaterThan:
                    case ExpressionType.GreaterThanOrEqual:
                    case ExpressionType.LessThan:
                    case ExpressionType.LessThanOrEqual:
                    case ExpressionType.NotEqual:
                        {
                            if (!(binaryExpression.Right is ConstantExpression))
                            {
                                ParseWhereExpression(binaryExpression.Right, usedFields);
                            }
                        }

                        break;
                    // Other binary operators, such as Subtract, Multiply or Coalesce, are
                    // rejected.
                    default:
                        {
                            throw new EntityQueryException(
                                "Invalid binary expression type detected: " + binaryExpression.NodeType, expression);
                        }
                }
            }
            else if (expression is UnaryExpression)
            {
                // Covers nodes such as Not and Convert by checking their single operand.
                ParseWhereExpression(((UnaryExpression)expression).Operand, usedFields);
            }
            else if (expression is LambdaExpression)
            {
                var lambda = (LambdaExpression)expression;
                ParseWhereExpression(lambda.Body, usedFields);
            }
            else if (expression is MethodCallExpression)
            {
                var methodCall = (MethodCallExpression)expression;

                // Matches e["Name"] where e is the query source itself; the argument must be a
                // string constant, so an indexer call with a variable argument throws.
                if (methodCall.Object is QuerySourceReferenceExpression &&
                    methodCall.Method.Name == EntityIndexerMethodName &&
                    methodCall.Method.DeclaringType == typeof(IEntity))
                {
                    var fieldName = methodCall.Arguments.FirstOrDefault() as ConstantExpression;
                    if ((fieldName == null) || fieldName.Type != typeof(string))
                    {
                        throw new EntityQueryException("The field accessor of IEntity is not a string constant. ", fieldName);
                    }

                    usedFields.Add((string)fieldName.Value);
                }
                else if (IsSupportedMethod(methodCall.Method))
                {
                    // A whitelisted call passes only if its arguments and the object it is called
                    // on pass too: in e["DESC"].Contains("x") the indexer call adds DESC and the
                    // "x" constant is type-checked.
                    foreach (var argument in methodCall.Arguments)
                    {
                        ParseWhereExpression(argument, usedFields);
                    }

                    if (methodCall.Object != null)
                    {
                        ParseWhereExpression(methodCall.Object, usedFields);
                    }
                }
                else
                {
                    // Any method outside the whitelist ends the parse here.
                    throw new EntityQueryException("The method is not supported", methodCall);
                }
            }
            else if (expression is MemberExpression)
            {
                // Get the member of the expression (must be actual field in the database)
                var memberExpression = (MemberExpression)expression;
                // Only the inner expression is checked; a static member has none, so null reaches
                // the final branch below and is rejected.
                ParseWhereExpression(memberExpression.Expression, usedFields);
            }
            else if (expression is ConstantExpression)
            {
                // Check if the constant expression is supported (e.g. no objects)
                var constant = (ConstantExpression)expression;
                // A string constant or a List<int> constant passes, while a DateTime or int[]
                // constant does not.
                if (!IsSupportedBaseType(constant.Type))
                {
                    throw new EntityQueryException("The value type of the constant expression is not supported.", constant);
                }
            }
            else if (expression is ParameterExpression)
            {
                var parameter = (ParameterExpression)expression;
                if (!IsSupportedBaseType(parameter.Type))
                {
                    throw new EntityQueryException("The value type of the parameter expression is not supported.", parameter);
                }
            }
            else if (!(expression is QuerySourceReferenceExpression))
            {
                // Query source references are accepted as they are; any other node kind, and null,
                // ends here.
                throw new EntityQueryException("Unsupported expression", expression);
            }
        }

        /// <summary>
        /// Accepts only e =&gt; e["Field"] with a string constant and returns the field name; every
        /// other ordering expression throws.
        /// </summary>
        private static string ParseOrderByExpression(Expression expression)
        {
            var methodCall = expression as MethodCallExpression;
            if (methodCall != null)
            {
                if (methodCall.Object is QuerySourceReferenceExpression && methodCall.Method.Name == EntityIndexerMethodName && methodCall.Method.DeclaringType == typeof(IEntity))
                {
                    var fieldName = methodCall.Arguments.FirstOrDefault() as ConstantExpression;
                    if ((fieldName == null) || fieldName.Type != typeof(string))
                    {
                        throw new EntityQueryException("The field accessor of IEntity is not a string constant. ", fieldName);
                    }

                    return (string)fieldName.Value;
                }
            }

            throw new EntityQueryException("Unsupported OrderBy expression. The expression must be e => e[\"<FieldName>\"]", expression);
        }

        /// <summary>
        /// Returns the projected field name for e =&gt; e["Field"], or string.Empty when the whole
        /// entity is selected; every other selector throws.
        /// </summary>
        private static string ParseSelectExpression(Expression expression)
        {
            var methodCall = expression as MethodCallExpression;
            if (methodCall != null)
            {
                if (methodCall.Object is QuerySourceReferenceExpression && methodCall.Method.Name == EntityIndexerMethodName && methodCall.Method.DeclaringType == typeof(IEntity))
                {
                    var fieldName = methodCall.Arguments.FirstOrDefault() as ConstantExpression;
                    if ((fieldName == null) || fieldName.Type != typeof(string))
                    {
                        throw new EntityQueryException("The field accessor of IEntity is not a string constant. ", fieldName);
                    }

                    return (string)fieldName.Value;
                }
            }
            else if (expression is QuerySourceReferenceExpression)
            {
                // For whole source objects (no scalar), select all available fields
                return string.Empty;
            }

            throw new EntityQueryException("Unsupported Select expression. The expression must be e => e[\"<FieldName>\"]", expression);
        }

        /// <summary>
        /// For a generic type, every type argument must be supported and the definition must be
        /// listed: Dictionary&lt;string, int&gt; passes, Dictionary&lt;string, DateTime&gt; fails
        /// on its argument, and int? fails because Nullable&lt;&gt; is not listed.
        /// </summary>
        private static bool IsSupportedBaseType(Type type)
        {
            if (!type.IsGenericType)
            {
                return supportedVariableTypes.Contains(type);
            }

            // Check if generics arguments are supported
            if (type.GenericTypeArguments.Any(argType => !supportedVariableTypes.Contains(argType)))
            {
                return false;
            }

            // Check the type (e.g. List, Dictionary etc.)
            return supportedGenericTypes.Contains(type.GetGenericTypeDefinition());
        }

        /// <summary>
        /// Methods on closed generic types, such as List&lt;int&gt;.Contains, are different
        /// MethodInfo objects from those reflected off List&lt;&gt;, so non-generic methods are
        /// matched by signature text, or by metadata token within the same module, rather than by
        /// reference.
        /// </summary>
        private static bool IsSupportedMethod(MethodInfo method)
        {
            if (!method.IsGenericMethod)
            {
                return supportedMethods.Value.Any(supported => (!supported.IsGenericMethod) && ((supported.ToString() == method.ToString()) || ((supported.MetadataToken == method.MetadataToken) && (supported.Module == method.Module))));
            }

            // A generic method such as Enumerable.Any<IEntity> is reduced to its open definition
            // Any<TSource> and looked up by equality.
            return supportedMethods.Value.Contains(method.GetGenericMethodDefinition());
        }
    }
}
