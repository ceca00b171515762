/*
 * Helpers over IRepository. One streams every entity for a set of projects in fixed-size pages,
 * and two pass a filter on to the overload of GetEntities or GetEntityCount that matches its
 * runtime type.
 */
namespace JaldeMex.ValraRio.Services
{
    using System;
    using System.Collections.Generic;
    using System.Linq.Expressions;
    using JaldeMex.SCADASystem;

    public static class RepositoryExtensions
    {
        /// <summary>
        /// This is an iterator, so the count and every page are read only as the caller enumerates,
        /// not when the method is called.
        /// </summary>
        public static IEnumerable<IEntity> GetEntitiesInBatches(
            this IRepository repository,
            ICollection<string> projects,
            int batchSize)
        {
            var startIndex = 0;
            // The total is read once at the start; the loop pages through that number and does not
            // count again.
            repository.GetEntityCount(projects, out int entityCount).Check();

            while (entityCount > 0)
            {
                // With 250 entities and batchSize 100, the requests are 100 at index 0, 100 at
                // 100, then 50 at 200, after which entityCount is 0 and the loop ends.
                var batchCount = Math.Min(batchSize, entityCount);
                repository.GetEntities(projects, startIndex, batchCount, out var batch).Check();
                startIndex += batchCount;
                entityCount -= batchCount;
                foreach (var entity in batch)
                {
                    yield return entity;
                }
            }
        }

        /// <summary>
        /// A collection of strings goes to the project-list overload and an Expression goes to the
        /// expression overload; any other value, including null, throws ArgumentException.
        /// </summary>
        internal static IError GetEntitiesWithEitherFilterType(this IRepository repo, object filter, int startAt, int count, out IReadOnlyCollection<IEntity> entities)
        {
            if (filter is ICollection<string> collection)
            {
                return repo.GetEntities(collection, startAt, count, out entities);
            }
            if (filter is Expression expression)
            {
                return repo.GetEntities(expression, startAt, count, out entities);
            }
            throw new ArgumentException("filter must be a string or an Expression", nameof(filter));
        }

        /// <summary>
        /// Same dispatch rule as the method above, applied to counting.
        /// </summary>
        internal static JaldeMex.SCADASystem.IError GetEntityCountWithEitherFilterType(this JaldeMex.SCADASystem.IRepository repo, object filter, out int count)
        {
            if (filter is ICollection<string> collection)
            {
                return repo.GetEntityCount(collection, out count);
            }
            if (filter is Expression expression)
            {
                return repo.GetEntityCount(expression, out count);
            }
            throw new ArgumentException("filter must be a string or an Expression", nameof(filter));
        }
    }
}
