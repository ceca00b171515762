using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using JaldeMex.Common.ThrowHelper;

namespace JaldeMex.SCADASystem
{
    /// <summary>
    /// Represents a user define filter for an entity.
    /// </summary>
    public class EntityQueryableFilter : IEntityFilter
    {
        /// <summary>
        /// Generic predicate representing the mix of arbitrary predicates. Uses LAZY to defer potential expensive evaluation.
        /// </summary>
        private readonly Lazy<Predicate<IEntity>> genericPredicate;
        
        /// <summary>
        /// Project predicate is always evaluated first before the generic predicate in the filter process. Remainder is same as genericPredicate.
        /// </summary>
        private readonly Lazy<Predicate<IEntity>> projectPredicate;
        private readonly string filterId;
        
        public EntityQueryableFilter(IEntityQueryCriteria criteria)
        {
            ThrowHelper.ThrowIfArgumentNull(criteria, nameof(criteria));

            if (criteria.GenericPredicates == null)
            {
                throw new ArgumentException("GenericPredicates is null");
            }

            if (criteria.ProjectPredicates == null)
            {
                throw new ArgumentException("ProjectPredicates is null");
            }

            if (criteria.ReferenceFields == null)
            {
                throw new ArgumentException("ReferenceFields is null");
            }

            // Predicates maybe empty this is ok 

            // Filter Identifier is utilised to identify whether a particular filter 
            // has been previously applied. The filter Id uses the underlying expression 
            // trees to determine if the filter has been previously applied. The 
            // checksum of the DBF tables is also to determine whether the filter 
            // has to be re-applied if the underlying DBF table has changed.

            List<Expression<Predicate<IEntity>>> combinedList = criteria.GenericPredicates.Concat(criteria.ProjectPredicates).ToList();
            // The id sorts the predicate texts ordinally and appends the checksum. The same
            // predicates in any order give the same id, but a changed table gives a new id. With
            // no predicates, the id is empty and the checksum is ignored.
            filterId = BuildFilterIdFromExpressions(combinedList, criteria.Checksum);
            
            // We use Lazy<T> here to defer expensive evaluation
            this.genericPredicate = new Lazy<Predicate<IEntity>>(() => BuildPredicateFromExpressions(criteria.GenericPredicates));

            // We use Lazy<T> here to defer expensive evaluation
            this.projectPredicate = new Lazy<Predicate<IEntity>>(() => BuildPredicateFromExpressions(criteria.ProjectPredicates));

            this.Fields = criteria.ReferenceFields;
        }

        #region IEntityFilter

        public IEnumerable<string> Fields { get; private set; }


        /// <summary>
        /// First applies the projectPredicate, then applies the genericPredicate resulting in a filter that
        /// is populated only by entities that returns true for all predicates.
        /// </summary>
        public IEnumerable<IEntity> Filter(IEnumerable<IEntity> source)
        {
            // The && short-circuits, so the generic predicates never run for entities from other
            // projects.
            return source
                .Where(e => this.projectPredicate.Value.Invoke(e) && this.genericPredicate.Value.Invoke(e));
        }

        /// <summary>
        /// Applies only the project predicate in the evaluation.
        /// </summary>
        public IEnumerable<IEntity> FilterByProjectName(IEnumerable<IEntity> source)
        {
            return source
                .Where(e => this.projectPredicate.Value.Invoke(e));
        }

        #endregion

        #region Helpers

        public override string ToString()
        {
            return this.filterId;
        }

        public bool Equals(IEntityFilter other)
        {
            if (other == null) return false;

            // Filters compare by id, case-sensitively. Two filters that both have no predicates
            // always compare equal, whatever their checksums.
            return this.ToString().Equals(other.ToString(), StringComparison.Ordinal);
        }

        public override bool Equals(object obj)
        {
            var other = obj as IEntityFilter;
            return this.Equals(other);
        }

        public override int GetHashCode()
        {
            // A constant hash keeps it consistent with the id-based Equals, at the cost of putting
            // every filter in one hash bucket.
            return 1;
        }

        /// <summary>
        /// Combines entity level predicates into a single invocable predicate.
        /// Any combination weirdness is handled here.
        /// 
        /// A predicate represents a single test using IEntity.
        /// </summary>
        private static Predicate<IEntity> BuildPredicateFromExpressions(ICollection<Expression<Predicate<IEntity>>> expressions)
        {
            if (!expressions.Any())
            {
                // This predicate always returns true, so that
                // queries that return _all_ results do not fail
                // because they have no filters.
                return e => true;
            }

            var predicates = expressions.Select(p => p.Compile());
            // Aggregate chains the predicates left to right, so evaluation stops at the first one
            // that fails.
            return predicates.Aggregate((predicateA, predicateB) => p => predicateA(p) && predicateB(p));
        }

        private static string BuildFilterIdFromExpressions(ICollection<Expression<Predicate<IEntity>>> expressions, long checksum)
        {
            if (!expressions.Any())
            {
                return string.Empty;
            }

            var predicateIds = string.Join(" | ", expressions.Select(e => e.ToString()).OrderBy(e => e, StringComparer.Ordinal));

            return predicateIds + checksum;
        }

        #endregion
    }
}
