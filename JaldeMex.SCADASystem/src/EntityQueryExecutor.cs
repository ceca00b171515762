using Remotion.Linq.Clauses.ResultOperators;
using JaldeMex.Common.CacheFramework;
using JaldeMex.Common.ThrowHelper;
using System;
using System.Collections.Generic;
using System.Linq;

namespace JaldeMex.SCADASystem
{

    /// <summary>
    /// EntityQueryExecutor is to execute the query.
    /// </summary>
    internal class EntityQueryExecutor : Remotion.Linq.IQueryExecutor, IQueryStatus
    {
        /// <summary>
        /// One parser instance is shared by every executor; each visitor it is handed to only reads
        /// from it.
        /// </summary>
        private static readonly IQueryModelExpressionParser expressionParser = new EntityExpressionParser();

        private readonly IEntityQueryableSource querySource;

        /// <summary>
        /// Parsed criteria are cached by the text of the query model, so repeating the same query
        /// shape skips the visitor.
        /// </summary>
        private readonly ICache<IEntityQueryCriteria> queryCriteriaCache;

        /// <summary>
        /// Initializes a new instance of the <see cref="EntityQueryExecutor"/> class.
        /// </summary>
        /// <param name="querySource">The query source.</param>
        /// <param name="queryCriteriaCache">The query criteria cache.</param>
        public EntityQueryExecutor(IEntityQueryableSource querySource, ICache<IEntityQueryCriteria> queryCriteriaCache)
        {
            querySource.ThrowIfArgumentNull(nameof(querySource));
            queryCriteriaCache.ThrowIfArgumentNull(nameof(queryCriteriaCache));

            this.querySource = querySource;
            this.queryCriteriaCache = queryCriteriaCache;
        }

        /// <summary>
        /// Gets the last execute error.
        /// </summary>
        /// <value>
        /// The last execute error.
        /// </value>
        public IError LastExecuteError { get; private set; }

        /// <summary>
        /// ExecuteScalar is to process on "int R = query.Count()". And only support "Count" result operator.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="queryModel"> contains all operators</param>
        public T ExecuteScalar<T>(Remotion.Linq.QueryModel queryModel)
        {
            // Count is the only supported scalar, so any result type other than int is rejected
            // before the model is parsed or cached.
            if (typeof(T) != typeof(int))
            {
                throw new NotSupportedException("Query scalar does not support the following type" + typeof(T).Name);
            }

            // Models carrying other scalar operators such as Sum or Max reach this method too, and
            // are rejected here.
            if (!queryModel.ResultOperators.OfType<CountResultOperator>().Any())
            {
                throw new NotSupportedException("Unsupported result operator. The only supported operator is Count()");
            }

            var queryCriteria = this.AddOrGetQueryCriteria(queryModel);

            int count;
            // A failure from the source is not thrown; it is stored for callers to read, and count
            // keeps whatever the source wrote.
            this.LastExecuteError = this.querySource.GetEntityCount(queryCriteria, out count);

            // T is proven to be int above, so this boxes and unboxes the count into the generic
            // return type without a direct cast.
            return new[] { count }.Cast<T>().First();
        }

        /// <summary>
        /// ExecuteSingle is to process on "query.First()" and "query.Last()".
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="queryModel"> contains all the operators</param>
        /// <param name="returnDefaultWhenEmpty">return the default value or not</param>
        public T ExecuteSingle<T>(Remotion.Linq.QueryModel queryModel, bool returnDefaultWhenEmpty)
        {
            // First and Last end up here too, so they run the full collection query and then
            // the matching operator is applied to the result.
            var collection = this.ExecuteCollection<T>(queryModel);

            if (queryModel.ResultOperators.OfType<LastResultOperator>().Any())
            {
                return returnDefaultWhenEmpty ? collection.LastOrDefault() : collection.Last();
            }

            if (queryModel.ResultOperators.OfType<FirstResultOperator>().Any())
            {
                return returnDefaultWhenEmpty ? collection.FirstOrDefault() : collection.First();
            }

            // Single throws when more than one item comes back, and without the default flag it
            // also throws on an empty result.
            return returnDefaultWhenEmpty ? collection.SingleOrDefault() : collection.Single();
        }

        /// <summary>
        /// ExecuteCollection is to process on "query.ToList()" and "query.GetEnumerator()". The result is IEnumerable
        /// collection.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="queryModel"> contains all the operators</param>
        public IEnumerable<T> ExecuteCollection<T>(Remotion.Linq.QueryModel queryModel)
        {
            // Only whole entities or single fields can be returned; other projections fail before
            // any parsing or caching.
            if (typeof(T) != typeof(IEntity) && typeof(T) != typeof(IField))
            {
                throw new NotSupportedException("Query only supports IEntity and IField type. The current type is " +
                                                typeof(T).Name);
            }

            var queryCriteria = this.AddOrGetQueryCriteria(queryModel);

            if (typeof(T) == typeof(IField))
            {
                IReadOnlyCollection<IField> fields;
                // The selected field in the criteria decides what comes back; the error is kept
                // rather than thrown.
                this.LastExecuteError = this.querySource.GetFields(queryCriteria, out fields);

                // A null result from the source becomes an empty list, so callers never enumerate
                // null.
                return fields != null ? fields.Cast<T>() : new List<T>();
            }

            IReadOnlyCollection<IEntity> entities;
            this.LastExecuteError = this.querySource.GetEntities(queryCriteria, out entities);

            // As with fields, a failed or empty fetch yields an empty list and the error is left
            // in LastExecuteError.
            return entities != null ? entities.Cast<T>() : new List<T>();
        }

        private IEntityQueryCriteria AddOrGetQueryCriteria(Remotion.Linq.QueryModel queryModel)
        {
            // Despite the name, this key is the plain text of the query model, not a hash; two
            // models that print the same share one criteria.
            var queryMd5 = queryModel.ToString();

            IEntityQueryCriteria queryCriteria;
            // A hit returns the visitor built for an earlier query; it is shared, so it must not
            // be visited again while others read it.
            if (this.queryCriteriaCache.TryGet(queryMd5, out queryCriteria))
            {
                return queryCriteria;
            }

            //Parser is to parse the expressions from queryModel to queryCriteria
            var parser = new EntityQueryModelVisitor(expressionParser); //create queryParser

            parser.VisitQueryModel(queryModel); //Parse the query expressions

            // The visitor itself implements the criteria interface, so it is cached as is, with a
            // fresh visitor built for each miss.
            queryCriteria = parser; //queryCriteria is queryParser
            this.queryCriteriaCache.Set(queryMd5, queryCriteria);

            return queryCriteria;
        }
    }
}
