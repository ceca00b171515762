/*
 * Builds a LINQ queryable over an IEntityQueryableSource using re-linq. One static QueryParser,
 * built with a custom node type registry, turns each LINQ expression tree into a QueryModel. Each
 * queryable pairs that parser with an EntityQueryExecutor, which turns models into criteria and
 * reads from the source. Parsed criteria are kept in a per-source expiring cache that the executor
 * fills and the queryable disposes. Queryables that re-linq creates through the provider
 * constructors carry no cache or status of their own. They reach LastExecuteError through the
 * provider's executor instead.
 */
using Remotion.Linq.Parsing.ExpressionVisitors.Transformation;
using Remotion.Linq.Parsing.ExpressionVisitors.TreeEvaluation;
using Remotion.Linq.Parsing.Structure;
using Remotion.Linq.Parsing.Structure.IntermediateModel;
using Remotion.Linq.Parsing.Structure.NodeTypeProviders;
using JaldeMex.Common.CacheFramework;
using JaldeMex.Common.ThrowHelper;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace JaldeMex.SCADASystem
{
    /// <summary>
    /// Entity query factory
    /// </summary>
    internal class EntityQueryableFactory
    {
        #region static fields
        /// <summary>
        /// Every cache made by Create gets this same one-minute span, so all sources share one
        /// expiry setting.
        /// </summary>
        private static readonly TimeSpan expiryCacheTimeSpan = TimeSpan.FromMinutes(1D);

        /// <summary>
        /// Built once at type initialisation and shared by all queryables. The transformer registry
        /// is created empty, so no expression transformations are registered. The filter adds no
        /// overrides to EvaluatableExpressionFilterBase, so it leaves the base rules for which
        /// subexpressions get evaluated unchanged.
        /// </summary>
        private static readonly IQueryParser defaultQueryParser = new QueryParser(
            new ExpressionTreeParser(
                CreateEntityQueryNodeTypeProvider(),
                ExpressionTreeParser.CreateDefaultProcessor(new ExpressionTransformerRegistry(), new NullEvaluatableExpressionFilter())));
        #endregion

        /// <summary>
        /// Create a IEntityQueryable instance with given source
        /// </summary>
        /// <param name="querySource">The query source.</param>
        /// <returns>IEntityQueryable instance</returns>
        /// <exception cref="ArgumentNullException">Null <paramref name="querySource"/>.</exception>
        public IEntityQueryable Create(IEntityQueryableSource querySource)
        {
            // Checked before querySource.Name is read to build the cache key below.
            querySource.ThrowIfArgumentNull(nameof(querySource));

            // Each call creates a fresh cache whose name is the prefix plus the source name, so a
            // source named "Pumps" gives "EntityQueryExecutor.Pumps". The queryable takes
            // ownership of this cache and disposes it in Dispose.
            return new EntityQueryable<IEntity>(
                defaultQueryParser,
                querySource,
                new ExpirableCache<IEntityQueryCriteria>("EntityQueryExecutor." + querySource.Name, expiryCacheTimeSpan));
        }

        /// <summary>
        /// Entity query the expression node type provider.
        /// </summary>
        /// <returns>Entity query NodeTypeProvider</returns>
        private static INodeTypeProvider CreateEntityQueryNodeTypeProvider()
        {
            // Maps method infos to the re-linq node type that parses calls to them; a method not
            // registered here is not recognised as a query operator.
            var ret = new MethodInfoBasedNodeTypeRegistry();
            // All runtime methods of Enumerable, removed from every registration below with
            // Except. A node type therefore keeps only its non-Enumerable methods, so an
            // Enumerable call inside an expression is not parsed as a query operator.
            var methods = typeof(Enumerable).GetRuntimeMethods().ToList();
            // Every registration follows the same pattern: the node type's supported methods minus
            // the Enumerable ones, registered against that node type.
            ret.Register(
                AggregateExpressionNode.GetSupportedMethods().Except(methods),
                typeof(AggregateExpressionNode));
            ret.Register(
                AggregateFromSeedExpressionNode.GetSupportedMethods().Except(methods),
                typeof(AggregateFromSeedExpressionNode));
            ret.Register(
                AllExpressionNode.GetSupportedMethods().Except(methods),
                typeof(AllExpressionNode));
            ret.Register(
                AnyExpressionNode.GetSupportedMethods().Except(methods),
                typeof(AnyExpressionNode));
            ret.Register(
                AverageExpressionNode.GetSupportedMethods().Except(methods),
                typeof(AverageExpressionNode));
            ret.Register(
                CastExpressionNode.GetSupportedMethods().Except(methods),
                typeof(CastExpressionNode));
            ret.Register(
                ConcatExpressionNode.GetSupportedMethods().Except(methods),
                typeof(ConcatExpressionNode));
            ret.Register(
                ContainsExpressionNode.GetSupportedMethods().Except(methods),
                typeof(ContainsExpressionNode));
            // Count becomes a CountResultOperator, which is the one result operator ExecuteScalar
            // accepts.
            ret.Register(
                CountExpressionNode.GetSupportedMethods().Except(methods),
                typeof(CountExpressionNode));
            ret.Register(
                DefaultIfEmptyExpressionNode.GetSupportedMethods().Except(methods),
                typeof(DefaultIfEmptyExpressionNode));
            ret.Register(
                DistinctExpressionNode.GetSupportedMethods().Except(methods),
                typeof(DistinctExpressionNode));
            ret.Register(
                ExceptExpressionNode.GetSupportedMethods().Except(methods),
                typeof(ExceptExpressionNode));
            // First and Last reach ExecuteSingle, which runs the full collection query and then
            // applies the operator to the result in memory.
            ret.Register(
                FirstExpressionNode.GetSupportedMethods().Except(methods),
                typeof(FirstExpressionNode));
            ret.Register(
                GroupByExpressionNode.GetSupportedMethods().Except(methods),
                typeof(GroupByExpressionNode));
            ret.Register(
                GroupByWithResultSelectorExpressionNode.GetSupportedMethods().Except(methods),
                typeof(GroupByWithResultSelectorExpressionNode));
            ret.Register(
                GroupJoinExpressionNode.GetSupportedMethods().Except(methods),
                typeof(GroupJoinExpressionNode));
            ret.Register(
                IntersectExpressionNode.GetSupportedMethods().Except(methods),
                typeof(IntersectExpressionNode));
            ret.Register(
                JoinExpressionNode.GetSupportedMethods().Except(methods),
                typeof(JoinExpressionNode));
            ret.Register(
                LastExpressionNode.GetSupportedMethods().Except(methods),
                typeof(LastExpressionNode));
            ret.Register(
                LongCountExpressionNode.GetSupportedMethods().Except(methods),
                typeof(LongCountExpressionNode));
            ret.Register(
                MaxExpressionNode.GetSupportedMethods().Except(methods),
                typeof(MaxExpressionNode));
            ret.Register(
                MinExpressionNode.GetSupportedMethods().Except(methods),
                typeof(MinExpressionNode));
            ret.Register(
                OfTypeExpressionNode.GetSupportedMethods().Except(methods),
                typeof(OfTypeExpressionNode));
            ret.Register(
                OrderByDescendingExpressionNode.GetSupportedMethods().Except(methods),
                typeof(OrderByDescendingExpressionNode));
            ret.Register(
                OrderByExpressionNode.GetSupportedMethods().Except(methods),
                typeof(OrderByExpressionNode));
            ret.Register(
                ReverseExpressionNode.GetSupportedMethods().Except(methods),
                typeof(ReverseExpressionNode));
            // The select clause feeds the visitor's SelectedField; a non-empty value is also added
            // to the reference fields.
            ret.Register(
                SelectExpressionNode.GetSupportedMethods().Except(methods),
                typeof(SelectExpressionNode));
            ret.Register(
                SelectManyExpressionNode.GetSupportedMethods().Except(methods),
                typeof(SelectManyExpressionNode));
            ret.Register(
                SingleExpressionNode.GetSupportedMethods().Except(methods),
                typeof(SingleExpressionNode));
            // Skip and Take become result operators that the parser turns into the criteria's Skip
            // and Take values.
            ret.Register(
                SkipExpressionNode.GetSupportedMethods().Except(methods),
                typeof(SkipExpressionNode));
            ret.Register(
                SumExpressionNode.GetSupportedMethods().Except(methods),
                typeof(SumExpressionNode));
            ret.Register(
                TakeExpressionNode.GetSupportedMethods().Except(methods),
                typeof(TakeExpressionNode));
            ret.Register(
                ThenByDescendingExpressionNode.GetSupportedMethods().Except(methods),
                typeof(ThenByDescendingExpressionNode));
            ret.Register(
                ThenByExpressionNode.GetSupportedMethods().Except(methods),
                typeof(ThenByExpressionNode));
            ret.Register(
                UnionExpressionNode.GetSupportedMethods().Except(methods),
                typeof(UnionExpressionNode));
            // Each Where clause becomes a predicate lambda, classed as a project predicate when
            // PROJECTNAME is its only field and as a generic predicate otherwise.
            ret.Register(
                WhereExpressionNode.GetSupportedMethods().Except(methods),
                typeof(WhereExpressionNode));
            return ret;
        }

        /// <summary>
        /// This class is to Entity query IQueryable
        /// </summary>
        /// <typeparam name="T">IQueryable type</typeparam>
        /// <seealso cref="System.Linq.IQueryable{T}" />
        private sealed class EntityQueryable<T> : Remotion.Linq.QueryableBase<T>, IEntityQueryable
            where T : class
        {
            /// <summary>
            /// Set only by the source-based constructor; queryables built through the provider
            /// constructors leave it null, and their Dispose then disposes nothing.
            /// </summary>
            private readonly ICache<IEntityQueryCriteria> parsedCriteriaCache;

            /// <summary>
            /// Set only by the private constructor. When it is null, LastExecuteError falls back to
            /// the provider's executor, if that executor implements IQueryStatus, and otherwise
            /// yields null.
            /// </summary>
            private readonly IQueryStatus executeStatus;

            /// <summary>
            /// Makes Dispose idempotent, so the shared cache is disposed at most once per
            /// queryable.
            /// </summary>
            private bool isDisposed;

            /// <summary>
            /// Initializes a new instance of the <see cref="EntityQueryable{T}" /> class.
            /// </summary>
            /// <param name="queryParser">The query parser.</param>
            /// <param name="source">The source.</param>
            /// <param name="parsedCriteriaCache">The parsed query criteria cache.</param>
            public EntityQueryable(IQueryParser queryParser, IEntityQueryableSource source, ICache<IEntityQueryCriteria> parsedCriteriaCache)
                : this(queryParser, new EntityQueryExecutor(source, parsedCriteriaCache))
            {
                // Runs after the chained private constructor, which has already given the executor
                // this same cache instance.
                this.parsedCriteriaCache = parsedCriteriaCache;
            }

            /// <summary>
            /// Initializes a new instance of the <see cref="EntityQueryable{T}" /> class.
            /// </summary>
            /// <param name="provider">The provides how to handle the specified expression.</param>
            public EntityQueryable(IQueryProvider provider)
                : base(provider)
            {
            }

            /// <summary>
            /// Initializes a new instance of the <see cref="EntityQueryable{T}" /> class.
            /// </summary>
            /// <param name="provider">The provides how to handle the specified expression.</param>
            /// <param name="expression">The expression represents the item to be executed.</param>
            public EntityQueryable(IQueryProvider provider, Expression expression)
                : base(provider, expression)
            {
            }

            /// <summary>
            /// Initializes a new instance of the <see cref="EntityQueryable{T}" /> class.
            /// </summary>
            /// <param name="queryParser">The query parser.</param>
            /// <param name="entityQueryExecutor">The entity query executor.</param>
            private EntityQueryable(IQueryParser queryParser, EntityQueryExecutor entityQueryExecutor)
                : base(queryParser, entityQueryExecutor)
            {
                // The executor is kept as its IQueryStatus so LastExecuteError can report the
                // error from its last GetEntities, GetFields or GetEntityCount call.
                this.executeStatus = entityQueryExecutor;
            }

            /// <summary>
            /// Gets the last execute error.
            /// </summary>
            /// <value>
            /// The last execute error.
            /// </value>
            public IError LastExecuteError => (this.executeStatus ?? (this.Provider as Remotion.Linq.QueryProviderBase)?.Executor as IQueryStatus)?.LastExecuteError;

            /// <inheritdoc />
            public void Dispose()
            {
                // A second call finds the flag set and returns without touching the cache.
                if (!this.isDisposed)
                {
                    ((IDisposable)this.parsedCriteriaCache)?.Dispose();
                    this.isDisposed = true;
                }
            }

            /// <inheritdoc />
            public new IEnumerator<IEntity> GetEnumerator()
            {
                // The base enumerator executes the query through the provider and the executor's
                // ExecuteCollection. Create builds this class with T as IEntity, so the base
                // enumerator is already IEnumerator<IEntity>. The new method exposes that
                // enumerator under the IEntity signature.
                return (IEnumerator<IEntity>)base.GetEnumerator();
            }
        }

        /// <summary>
        /// This class is designed to always evaluate expressions.
        /// </summary>
        /// <seealso cref="EvaluatableExpressionFilterBase" />
        private sealed class NullEvaluatableExpressionFilter : EvaluatableExpressionFilterBase
        {
        }
    }
}
