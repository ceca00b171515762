/*
 * Wraps another repository and presents its entities followed by entities added in memory, with
 * pending edits laid over the entities returned. GetEntityCount adds the added-and-placeholder
 * count to the wrapped repository's count and stores the wrapped count. Paged GetEntities later
 * uses that stored count to split each requested range between the wrapped repository and the
 * added entities. A count call must therefore come before paging, or the split is wrong. Most
 * other members forward to the wrapped repository unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using JaldeMex.Common.ThrowHelper;
using JaldeMex.SCADASystem;

namespace JaldeMex.ValraRio.Services
{
    public class ModifiableRepository : IRepository
    {
        private readonly IRepository repository;
        private readonly IModifiedEntities modifiedEntities;
        /// <summary>
        /// Holds the wrapped repository's count from the most recent GetEntityCount call. It starts
        /// at 0, and while it is 0 every requested row is served from the added entities.
        /// </summary>
        private int unmodifiedCount;
               
        public ModifiableRepository(IRepository repository, IModifiedEntities modifiedEntities)
        {
            ThrowHelper.ThrowIfArgumentNull(repository, nameof(repository));
            ThrowHelper.ThrowIfArgumentNull(modifiedEntities, nameof(modifiedEntities));
            this.repository = repository;
            this.modifiedEntities = modifiedEntities;
            this.unmodifiedCount = 0;
        }

        /// <summary>
        /// Handlers subscribe directly on the wrapped repository, so events for in-memory changes
        /// are not raised here.
        /// </summary>
        event EventHandler<EntityChangedEventArgs> IRepository.EntityChangedEvent
        {
            add { repository.EntityChangedEvent += value; }
            remove { repository.EntityChangedEvent -= value; }
        }

        string IRepository.RepositoryRef
        {
            get { return repository.RepositoryRef; }
            set { repository.RepositoryRef = value; }
        }

        IError IRepository.GetEntityCount(Expression expression, out int count)
        {
            IError err = repository.GetEntityCount(expression, out count);
            unmodifiedCount = count;
            // For example, 10 stored entities plus 3 added or placeholder entities report a count
            // of 13.
            count = unmodifiedCount + modifiedEntities.GetAddedAndPlaceholderEntities().Count();
            return err;
        }

        public IError GetEntityCount(ICollection<string> projects, out int count)
        {
            IError err = repository.GetEntityCount(projects, out count);
            unmodifiedCount = count;
            count = unmodifiedCount + modifiedEntities.GetAddedAndPlaceholderEntities().Count();
            return err;
        }

        IError IRepository.GetEntities(Expression expression, int startAt, int count, out IReadOnlyCollection<IEntity> entities)
        {
            return GetEntitiesWithEitherFilterType(expression, startAt, count, out entities);
        }

        public IError GetEntities(ICollection<string> projects, int startAt, int count, out IReadOnlyCollection<IEntity> entities)
        {
            return GetEntitiesWithEitherFilterType(projects, startAt, count, out entities);
        }

        public IError RefreshView(Expression expression)
        {
            return repository.RefreshView(expression);
        }

        /// <summary>
        /// GetAllEntities and GetEntityById return only the wrapped repository's data, with no
        /// added entities and no pending edits laid over them.
        /// </summary>
        public IError GetAllEntities(ICollection<string> projects, out IReadOnlyCollection<IEntity> entities)
        {
            return repository.GetAllEntities(projects, out entities);
        }

        public IError GetAllEntities(out IReadOnlyCollection<IEntity> entities)
        {
            return repository.GetAllEntities(out entities);
        }

        public IError GetEntityById(string id, out IEntity entity)
        {
            return repository.GetEntityById(id, out entity);
        }

        public IError Import(IEnumerable<IDictionary<string, string>> entities, bool firstBatch, bool lastBatch)
        {
            return repository.Import(entities, firstBatch, lastBatch);
        }

        public IError ImportCancel()
        {
            return repository.ImportCancel();
        }

        public IError GetOffsetFromEntityId(Expression expression, string entityId, out int offset)
        {
            return repository.GetOffsetFromEntityId(expression, entityId, out offset);
        }

        /// <summary>
        /// Treats the combined list as the stored rows first, then added rows ordered by AddedId.
        /// Take unmodifiedCount 10, startAt 8 and count 5: the limit is 10-8=2, so two stored rows
        /// are read and the first three added rows are appended. With startAt 12 and count 5, no
        /// stored rows are read, two added rows are skipped and five are taken.
        /// </summary>
        private IError GetEntitiesWithEitherFilterType(object filter, int startAt, int count, out IReadOnlyCollection<IEntity> entities)
        {
            ThrowHelper.ThrowArgumentException(count <= 0, nameof(count), $"Must be greater than 0");
            ThrowHelper.ThrowArgumentException(startAt < 0, nameof(startAt), $"Must be 0 or greater");

            IError error;
            // Copies the field into a local so the whole split uses one value, even if a count
            // call updates the field in the meantime.
            int unmodifiedCount = this.unmodifiedCount; 
            IReadOnlyCollection<IEntity> unmodifiedEntities;

            // Added entities always follow the unmodified entities, so only the part of the range
            // that lies before unmodifiedCount is read from the main repository.
            int unmodEntitiesLimit = startAt > unmodifiedCount
                ? 0
                : startAt + count <= unmodifiedCount ? count : unmodifiedCount - startAt;

            if (unmodEntitiesLimit > 0)
            {
                error = this.repository.GetEntitiesWithEitherFilterType(filter, startAt, unmodEntitiesLimit, out unmodifiedEntities);
            }
            else
            {
                // No wrapped call is made in this case, so the error returned is a newly created
                // TorlerenError.
                error = new TorlerenError();
                unmodifiedEntities = new List<IEntity>();
            }

            //get added modified entities by from IModifiedEntities;
            int newEntitiesAllowCount = count - unmodEntitiesLimit;
            if (newEntitiesAllowCount > 0)
            {
                int skipCount = unmodEntitiesLimit > 0 ? 0 : startAt - unmodifiedCount;
                // The ordering by AddedId is needed because dictionary value order is not defined,
                // and without it an added entity could move between pages.
                IEnumerable<IClientEntity> newEntities = modifiedEntities.GetAddedAndPlaceholderEntities().OrderBy(e => e.AddedId).Skip(skipCount).Take(newEntitiesAllowCount);
                entities = unmodifiedEntities.Concat(newEntities).ToList();
            }
            else
            {
                entities = unmodifiedEntities;
            }

            entities = UnionWithModifiedEntities(entities);

            return error;
        }

        private IReadOnlyCollection<IEntity> UnionWithModifiedEntities(IEnumerable<IEntity> entities)
        {
            // Each entity is replaced by the modified-store entry that has the same Id, if there
            // is one. With ModifiedEntities, deleted entities are kept in that store, so they come
            // back marked Deleted rather than being left out.
            return entities.Select(entity =>
            {
                if (modifiedEntities.TryGetEntity(entity.Id, out var modifiedEntity))
                {
                    return modifiedEntity;
                }
                return entity;
            }).ToList();
        }
    }       
}
