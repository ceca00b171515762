/*
 * Base class for IRepository implementations that support only part of the interface. Every query,
 * import and refresh member is virtual and throws NotImplementedException until a subclass
 * overrides it. Subclasses raise EntityChangedEvent through OnEntityChanged.
 */
namespace JaldeMex.CtDraw.Composition
{
	using System;
	using System.Collections.Generic;
	using System.Linq.Expressions;
	using JaldeMex.SCADASystem;

	/// <summary>
	/// Abstraction of an IRepository that handles only certain IEntity.
	/// </summary>
	internal class GenericRepository : IRepository
	{
        /// <summary>
        /// Protected, so the class can only be created as the base of a subclass.
        /// </summary>
        protected GenericRepository()
        {
        }

        //--------------------------------------------
        #region IRepository

        public event EventHandler<EntityChangedEventArgs> EntityChangedEvent;
        public string RepositoryRef { get; set; }

        /// <summary>
        /// A member that a subclass leaves alone throws instead of returning an IError or filling
        /// its out parameter.
        /// </summary>
        public virtual IError GetEntityCount(Expression expression, out int count) { throw new NotImplementedException(); }
        public virtual IError GetEntityCount(ICollection<string> projects, out int count) { throw new NotImplementedException(); }

        public virtual IError GetEntities(Expression expression, int startAt, int count, out IReadOnlyCollection<IEntity> entities) { throw new NotImplementedException(); }
        public virtual IError GetEntities(ICollection<string> projects, int startAt, int count, out IReadOnlyCollection<IEntity> entities) { throw new NotImplementedException(); }

        public virtual IError RefreshView(Expression expression) { throw new NotImplementedException(); }

        public virtual IError GetAllEntities(ICollection<string> projects, out IReadOnlyCollection<IEntity> entities) { throw new NotImplementedException(); }
        public virtual IError GetAllEntities(out IReadOnlyCollection<IEntity> entities) { throw new NotImplementedException(); }

        public virtual IError GetEntityById(string id, out IEntity entity) { throw new NotImplementedException(); }

        public virtual IError Import(IEnumerable<IDictionary<string, string>> entities, bool firstBatch, bool lastBatch) { throw new NotImplementedException(); }
        public virtual IError ImportCancel() { throw new NotImplementedException(); }

        public virtual IError GetOffsetFromEntityId(Expression expression, string entityId, out int offset) { throw new NotImplementedException(); }

        /// <summary>
        /// The handler list is copied to a local before the null check, so an unsubscribe on
        /// another thread between the check and the call cannot leave a null to invoke. With no
        /// subscribers the call does nothing.
        /// </summary>
        protected void OnEntityChanged(EntityChangedEventArgs args)
        {
            var entityChangedEvent = this.EntityChangedEvent;
            if (entityChangedEvent != null)
            {
                entityChangedEvent(this, args);
            }
        }

        #endregion

    }
}
