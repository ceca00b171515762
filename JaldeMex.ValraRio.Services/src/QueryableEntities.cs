namespace JaldeMex.ValraRio.Services
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Linq;
    using System.Linq.Expressions;
    using System.Reflection;
    using JaldeMex.ValraRio.Services.EventAggregator;
    using JaldeMex.ValraRio.Services.Events;
    using JaldeMex.Common.ThrowHelper;
    using JaldeMex.SCADASystem;

    /// <summary>
    /// QueryableEntities is an IQueryableEntities implementation that uses the Expression based
    /// IRepository.GetEntities() method to retrieve entities.
    /// </summary>
    /// <typeparam name="T">The element type.</typeparam>
    public class QueryableEntities<T> : IQueryable<T>
    {
        /// <summary>
        /// Used by the provider for derived queries (Where, Skip, Take and so on). These share the
        /// provider and so share its ReturnZero flag.
        /// </summary>
        public QueryableEntities(IQueryProvider provider, Expression expression)
        {
            this.Provider = provider;
            this.Expression = expression;
        }

        public QueryableEntities(IRepository repository, IQueryableDataSelector<IEntity, T> dataSelector, IServiceProvider serviceProvider)
        {
            ThrowHelper.ThrowIfArgumentNull(repository, nameof(repository));
            ThrowHelper.ThrowIfArgumentNull(dataSelector, nameof(dataSelector));
            ThrowHelper.ThrowIfArgumentNull(serviceProvider, nameof(serviceProvider));

            this.Provider = new EntitiesQueryProvider(repository, dataSelector, serviceProvider);
            // The root query's expression is a constant holding this instance, and every derived
            // expression tree starts from it.
            this.Expression = Expression.Constant(this);
        }

        public Expression Expression { get; set; }

        public Type ElementType => typeof(T);

        public IQueryProvider Provider { get; set; }

        // This is a quint that is necessary to put the Browse ViewModel into a sensible state when building
        // the number of elements below the current node in the explorer takes too long. The Provider here
        // becomes the EntitiesQueryProvider when querying using this QueryableEntities class. So Count()
        // will forward off to the EntitiesQueryProvider, which will do a COUNT query on the database. Calling
        // this method first will make the count return before actually querying the database. Of course,
        // it is then the responsibility of the consuming code to bring the UI into a state that until the
        // querying successfully completes, it can't try and access any elements using the QueryableEntities
        // Count() method.
        public bool ReturnZero
        {
            get
            {
                // Only the repository-backed provider carries the flag. With any other provider
                // this reads false and a set is ignored.
                return this.Provider is EntitiesQueryProvider eqp && eqp.ReturnZero;
            }
            set
            {
                if (this.Provider is EntitiesQueryProvider eqp)
                {
                    eqp.ReturnZero = value;
                }
            }
        }

        public IEnumerator<T> GetEnumerator()
        {
            // Every enumeration runs the query against the repository again. Results are not
            // cached.
            return this.Provider.Execute<IEnumerable<T>>(this.Expression).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.Provider.Execute<IEnumerable>(this.Expression).GetEnumerator();
        }

        /// <summary>
        /// Turns expression trees into repository calls. Count expressions go to GetEntityCount and
        /// everything else to a paged GetEntities.
        /// </summary>
        private sealed class EntitiesQueryProvider : IQueryProvider
        {
            private readonly IRepository repository;
            private readonly IQueryableDataSelector<IEntity, T> dataSelector;

            private readonly IEventAggregatorService eventAggregator;

            internal EntitiesQueryProvider(IRepository repository, IQueryableDataSelector<IEntity, T> dataSelector, IServiceProvider serviceProvider)
            {
                this.repository = repository;
                this.dataSelector = dataSelector;
                // Resolved once here. Construction throws if the service provider has no event
                // aggregator.
                this.eventAggregator = (IEventAggregatorService)serviceProvider.GetService(typeof(IEventAggregatorService));

                ThrowHelper.ThrowIfArgumentNull(this.eventAggregator, nameof(this.eventAggregator));
            }

            public bool ReturnZero { get; set; }

            public IQueryable CreateQuery(Expression expression)
            {
                // For example, an expression of type IQueryable<IEntity> yields IEntity, giving a
                // QueryableEntities<IEntity>.
                var elementType = TypeSystem.GetElementType(expression.Type);

                try
                {
                    return (IQueryable)Activator.CreateInstance(typeof(QueryableEntities<>).MakeGenericType(elementType), new object[] { this, expression });
                }
                catch (TargetInvocationException tie)
                {
                    // Unwraps the reflection wrapper so callers see the exception the constructor
                    // itself threw.
                    throw tie.InnerException;
                }
            }

            public IQueryable<TResult> CreateQuery<TResult>(Expression expression)
            {
                return new QueryableEntities<TResult>(this, expression);
            }

            public object Execute(Expression expression)
            {
                return this.GetData(expression);
            }

            public TResult Execute<TResult>(Expression expression)
            {
                return (TResult)this.GetData(expression);
            }

            private object GetData(Expression expression)
            {
                // While ReturnZero is set the repository is never touched: a count gives 0 and an
                // enumeration gives an empty sequence.
                if (this.ReturnZero)
                {
                    if (expression.IsCount())
                    {
                        return 0;
                    }

                    return Enumerable.Empty<T>();
                }

                if (expression.IsCount())
                {
                    var error = this.repository.GetEntityCount(expression, out var count);
                    // Repository errors are published as events, not thrown. The count is still
                    // returned.
                    if (!error.ErrorCode.Equals(default(ErrorCode)))
                    {
                        this.eventAggregator.Send(new SystemErrorEvent(this, error));
                    }

                    return count;
                }

                // Skip and Take are removed from the tree and passed as paging arguments. For
                // example, Skip(40).Take(20) gives startAt 40 and takeCount 20.
                expression = expression.GetSkipValue(out int startAt);
                expression = expression.GetTakeValue(out int takeCount);
                var entitiesError = this.repository.GetEntities(expression, startAt, takeCount, out var entities);
                // As with the count, the error is only published, and whatever entities came back
                // still go to the selector.
                if (!entitiesError.ErrorCode.Equals(default(ErrorCode)))
                {
                    this.eventAggregator.Send(new SystemErrorEvent(this, entitiesError));
                }

                // startAt is passed so the selector knows the position of the first entity in the
                // full result.
                return this.dataSelector.Select(entities, startAt);
            }
        }
    }
}
