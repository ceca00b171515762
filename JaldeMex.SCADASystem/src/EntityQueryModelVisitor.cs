using Remotion.Linq;
using Remotion.Linq.Clauses;
using Remotion.Linq.Clauses.Expressions;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Linq.Expressions;

namespace JaldeMex.SCADASystem
{
    using JaldeMex.Common.ThrowHelper;
    using JaldeMex.SCADASystem.Querayble;

    /// <summary>
    /// This class will move queryModel constructed from main query and
    /// all operators to queryCriteria according to formate. This is in principle a visitor pattern.
    /// <remark>
    /// Warning: Remember to update the Reset function to clear all the cached spaces
    /// before call any visit function
    /// </remark>
    /// </summary>

    /**
     * EntityQueryModelVisitor is the parser including all parse function from queryModel,
     * which includes all inputted operator.
     */

    internal class EntityQueryModelVisitor : QueryModelVisitorBase, IEntityQueryCriteria
    {
        private static readonly ExpressionChecksumCalculator expressionChecksumCalculator =
            new ExpressionChecksumCalculator();

        private readonly IQueryModelExpressionParser parser;

        /// <summary>
        /// Field names are compared without regard to case, so "Name" and "NAME" count as one
        /// referenced field.
        /// </summary>
        private readonly ISet<string> referenceFields = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Holds filters that touch only the project name, kept apart so the source can apply them
        /// separately.
        /// </summary>
        private readonly List<Expression<Predicate<IEntity>>> projectPredicates = new List<Expression<Predicate<IEntity>>>();

        private readonly List<Expression<Predicate<IEntity>>> genericPredicates = new List<Expression<Predicate<IEntity>>>();

        private readonly List<SortDefinition> sortDefinitions = new List<SortDefinition>();

        /// <summary>
        /// Single parameter that stands for the query item in every converted where lambda; it is
        /// rebuilt on each visit.
        /// </summary>
        private ParameterExpression lambdaReference;

        private QuerySourceReferenceTransformer querySourceReferenceTransformer;

        /// <summary>
        /// Initializes a new instance of the <see cref="EntityQueryModelVisitor"/> class.
        /// </summary>
        /// <param name="parser">The query model expression parser.</param>
        public EntityQueryModelVisitor(IQueryModelExpressionParser parser)
        {
            parser.ThrowIfArgumentNull(nameof(parser));
            this.parser = parser;
        }

        /// <summary>
        /// Gets the query reference fields.
        /// </summary>
        /// <value>
        /// A collection of fields used in all the query operations
        /// </value>
        public ICollection<string> ReferenceFields => this.referenceFields;

        /// <summary>
        /// Gets the project predicate.
        /// </summary>
        /// <value>
        /// The project predicate.
        /// </value>
        public ICollection<Expression<Predicate<IEntity>>> ProjectPredicates => this.projectPredicates;

        /// <summary>
        /// Gets the generic predicate.
        /// </summary>
        /// <value>
        /// The generic predicate.
        /// </value>
        public ICollection<Expression<Predicate<IEntity>>> GenericPredicates => this.genericPredicates;

        /// <summary>
        /// Gets the sort definitions.
        /// </summary>
        /// <value>
        /// The sort definitions.
        /// </value>
        public ICollection<SortDefinition> SortDefinitions => this.sortDefinitions;

        /// <summary>
        /// Gets the selected field.
        /// </summary>
        /// <value>
        /// The selected field.
        /// </value>
        public string SelectedField { get; private set; }

        /// <summary>
        /// Gets the skip.
        /// </summary>
        /// <value>
        /// The skip.
        /// </value>
        public int Skip { get; private set; }

        /// <summary>
        /// Gets the take.
        /// </summary>
        /// <value>
        /// The take.
        /// </value>
        public int Take { get; private set; }

        /// <summary>
        /// Gets the query checksum.
        /// </summary>
        /// <value>
        /// The query checksum.
        /// </value>
        public long Checksum { get; private set; }

        /// <summary>
        /// Visits the contents of a QueryModel by visiting all clauses of the model.
        /// </summary>
        /// <param name="queryModel">The QueryModel to visit.</param>
        public override void VisitQueryModel(QueryModel queryModel)
        {
            // A visitor may be reused, so all collected state is cleared first; any new collected
            // field must also be cleared in Reset.
            this.Reset();
            base.VisitQueryModel(queryModel);
        }

        /// <summary>
        /// Visits a <see cref="MainFromClause"/>. Override this method to supply custom behavior for visiting MainFromClause
        /// elements.
        /// </summary>
        /// <param name="fromClause">The from clause.</param>
        /// <param name="queryModel">The query model.</param>
        public override void VisitMainFromClause(MainFromClause fromClause, QueryModel queryModel)
        {
            base.VisitMainFromClause(fromClause, queryModel);
            // The base visit runs first, then a from clause built on a subquery is rejected as
            // unsupported.
            if (fromClause.FromExpression is SubQueryExpression)
            {
                throw new EntityQueryException(
                    "Sub query in MainFromClause is not supported",
                    fromClause.FromExpression);
            }
        }

        /// <summary>
        /// Visits a <see cref="AdditionalFromClause"/>. Override this method to supply custom behavior for visiting
        /// AdditionalFromClause elements.
        /// </summary>
        /// <param name="fromClause">The from clause.</param>
        /// <param name="queryModel">The query model.</param>
        /// <param name="index">The index.</param>
        public override void VisitAdditionalFromClause(AdditionalFromClause fromClause, QueryModel queryModel, int index)
        {
            base.VisitAdditionalFromClause(fromClause, queryModel, index);
            // Joins and nested from clauses are always rejected, after the base visit has run.
            throw new EntityQueryException("AdditionalFromClause is not supported", fromClause.FromExpression);
        }

        /// <summary>
        /// Visits a <see cref="WhereClause"/>. Override this method to supply custom behavior for visiting WhereClause
        /// elements.
        /// </summary>
        /// <param name="whereClause">The where clause.</param>
        /// <param name="queryModel">The query model.</param>
        /// <param name="index">The index.</param>
        public override void VisitWhereClause(WhereClause whereClause, QueryModel queryModel, int index)
        {
            base.VisitWhereClause(whereClause, queryModel, index);

            // The parser reports every field the predicate names; it is materialised so it can be
            // counted and indexed below.
            var referencesFields = this.parser.ParseWhereClause(whereClause).ToList();

            // Each where clause adds its own checksum, so the total is a sum and the order of
            // clauses does not change it.
            this.Checksum += expressionChecksumCalculator.Calculate(whereClause.Predicate);

            // Query source references are replaced with the shared parameter so the predicate
            // becomes a callable lambda over IEntity.
            var convertedExpression = Expression.Lambda<Predicate<IEntity>>(
                this.querySourceReferenceTransformer.Transform(whereClause.Predicate),
                this.lambdaReference);

            // a filter that refers to the project name only is a project predicate, any other is generic
            if (referencesFields.Count == 1 && referencesFields[0].Equals("PROJECTNAME", StringComparison.OrdinalIgnoreCase))
            {
                this.projectPredicates.Add(convertedExpression);
            }
            else
            {
                this.genericPredicates.Add(convertedExpression);
            }

            // All fields a filter touches are recorded, whichever list the filter went to.
            this.referenceFields.UnionWith(referencesFields);
        }

        /// <summary>
        /// Visits a <see cref="OrderByClause"/>. Override this method to supply custom behavior for visiting OrderByClause
        /// elements.
        /// </summary>
        /// <param name="orderByClause">The order by clause.</param>
        /// <param name="queryModel">The query model.</param>
        /// <param name="index">The index.</param>
        public override void VisitOrderByClause(OrderByClause orderByClause, QueryModel queryModel, int index)
        {
            base.VisitOrderByClause(orderByClause, queryModel, index);

            this.sortDefinitions.AddRange(this.parser.ParseOrderByClause(orderByClause));
            // The whole sort list is unioned each time; the set drops the duplicates this
            // produces.
            this.referenceFields.UnionWith(this.SortDefinitions.Select(def => def.ColumnName));
        }

        /// <summary>
        /// Visits a <see cref="SelectClause"/>. Override this method to supply custom behavior for visiting SelectClause
        /// elements.
        /// </summary>
        /// <param name="selectClause">The select clause.</param>
        /// <param name="queryModel">The query model.</param>
        public override void VisitSelectClause(SelectClause selectClause, QueryModel queryModel)
        {
            base.VisitSelectClause(selectClause, queryModel);
            this.SelectedField = this.parser.ParseSelectClause(selectClause);
            // An empty selection means whole entities are wanted, so no field is added to the
            // referenced set.
            if (this.SelectedField.Length > 0)
            {
                this.referenceFields.Add(this.SelectedField);
            }
        }

        /// <summary>
        /// Overridable method called when the collection given by QueryModel.BodyClauses is about to be iterated.
        /// </summary>
        /// <param name="bodyClauses">The body clauses that are contained in the QueryModel.</param>
        /// <param name="queryModel">The query model.</param>
        protected override void VisitBodyClauses(ObservableCollection<IBodyClause> bodyClauses, QueryModel queryModel)
        {
            // Created before body clauses are visited because the where clause visit uses it; one
            // parameter serves the whole query.
            this.lambdaReference = Expression.Parameter(queryModel.MainFromClause.ItemType, queryModel.MainFromClause.ItemName);
            this.querySourceReferenceTransformer = new QuerySourceReferenceTransformer(this.lambdaReference);

            base.VisitBodyClauses(bodyClauses, queryModel);
        }

        /// <summary>
        /// Overridable method called when the collection given by QueryModel.ResultOperators is about to be iterated.
        /// </summary>
        /// <param name="resultOperators">The result operators that are contained in the QueryModel.</param>
        /// <param name="queryModel">The query model.</param>
        protected override void VisitResultOperators(ObservableCollection<ResultOperatorBase> resultOperators, QueryModel queryModel)
        {
            base.VisitResultOperators(resultOperators, queryModel);
            // Item1 is the skip count and Item2 the take count as reported by the parser.
            var skipAndTake = this.parser.ParseResultOperators(resultOperators);
            this.Skip = skipAndTake.Item1;
            this.Take = skipAndTake.Item2;
        }

        /// <summary>
        /// Resets all the cached field except for the queryModel constructed by Parser.
        /// </summary>
        private void Reset()
        {
            this.referenceFields.Clear();
            this.projectPredicates.Clear();
            this.genericPredicates.Clear();
            this.sortDefinitions.Clear();
            this.Checksum = 0;
            this.SelectedField = string.Empty;
        }
    }
}
