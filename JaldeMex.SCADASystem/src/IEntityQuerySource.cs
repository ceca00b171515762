using System;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace JaldeMex.SCADASystem
{
    /// <summary>
    /// A class which can be wrapped in an IQueryable, which has the ability to service the
    /// underlying query.
    /// </summary>
    public interface IEntityQueryableSource
    {
        /// <summary>
        /// Name of the data source.
        /// </summary>
        string Name { get; }

        /// <summary>
        /// Gets the number of entities based upon a criteria.
        /// </summary>
        /// <param name="criteria">The query criteria to use.</param>
        /// <param name="count">The output count of entities.</param>
        /// <returns>The error structure.</returns>
        IError GetEntityCount(IEntityQueryCriteria criteria, out int count);

        /// <summary>
        /// Gets entities given a specific criteria.
        /// </summary>
        /// <param name="criteria">The criteria</param>
        /// <param name="entities">The resultant entities</param>
        /// <returns></returns>
        IError GetEntities(IEntityQueryCriteria criteria, out IReadOnlyCollection<IEntity> entities);

        /// <summary>
        /// Gets entities given the criteria but only returns the field specified in the criteria.
        /// </summary>
        /// <param name="criteria">The criteria</param>
        /// <param name="fields">The resulting fields.</param>
        /// <returns></returns>
        IError GetFields(IEntityQueryCriteria criteria, out IReadOnlyCollection<IField> fields);
    }

    /// <summary>
    /// Describes a way to encapsulate criteria required to service entity queries.
    /// </summary>
    public interface IEntityQueryCriteria
    {
        /// <summary>
        /// Collection of fields from referenced data sources.
        /// </summary>
        /// <example>
        /// In running query like
        /// "SELECT A, B, C FROM DataSource WHERE A = 1 and REF(DBMeta.Id, 1) = 3"
        /// or
        /// "SELECT A FROM DataSource WHERE REF(DBMeta.Id, 1) = 3 ORDER BY A"
        /// Referenced fields are returned as ["DBMeta.Id"]
        /// </example>
        ICollection<string> ReferenceFields { get; }

        /// <summary>
        /// Predicates which contain the project name field.
        /// </summary>
        /// <example>
        /// In running query like
        /// "SELECT A, B, C FROM DataSource WHERE A = 1 and PROJECTNAME = "Proj1""
        /// ProjectName = "Proj1" is converted and returned
        /// </example>
        ICollection<Expression<Predicate<IEntity>>> ProjectPredicates { get; }

        /// <summary>
        /// Generic predicates to represent the "where clause"
        /// </summary>
        /// <example>
        /// In running query like
        /// "SELECT A, B, C FROM DataSource WHERE A = 1"
        /// the part "A = 1" converted and returned.
        /// </example>
        ICollection<Expression<Predicate<IEntity>>> GenericPredicates { get; }

        /// <summary>
        /// Sort order of the query
        /// </summary>
        /// <example>
        /// In running query like
        /// "SELECT A, B, C FROM DataSource WHERE A = 1 ORDER BY A, B ..."
        /// the part "ORDER BY A, B" used to construct sort definitions and returned.
        /// </example>
        ICollection<SortDefinition> SortDefinitions { get; }

        /// <summary>
        /// The singular field which was selected by the query.
        /// </summary>
        /// <example>
        /// In running query like
        /// "SELECT A FROM DataSource WHERE A = 1"
        /// the part "SELECT A" converted and returned
        /// </example>
        string SelectedField { get; }

        /// <summary>
        /// The number of entities to skip before constructing the final enumerable of entities.
        /// </summary>
        /// <example>
        /// In running query like
        /// "SELECT A, B, C FROM DataSource WHERE A = 1 SKIP 2 TAKE 3"
        /// the value is 2
        /// </example>
        int Skip { get; }

        /// <summary>
        /// The number of entities to read after skipping.
        /// </summary>
        /// <example>
        /// "SELECT A, B, C FROM DataSource WHERE A = 1 SKIP 2 TAKE 3"
        /// the value is 3
        /// </example>
        int Take { get; }

        /// <summary>
        /// Checksum computed given the criteria
        /// </summary>
        long Checksum { get; }
    }
}
