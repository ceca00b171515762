namespace JaldeMex.SCADASystem
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.Linq;
    using System.Linq.Expressions;
    using System.Dynamic;
    using JaldeMex.Common.ThrowHelper;
    using JaldeMex.FrmModel.Model;

    /// <summary>
    /// Project filter.
    /// </summary>
    internal class ProjectFilter : IEntityFilter
    {
        /// <summary>
        /// Names compare ignoring case, so "Plant" and "PLANT" count as one project and a duplicate
        /// in the input is kept once.
        /// </summary>
        private readonly HashSet<String> projects;

        /// <summary>
        /// Initializes a new instance of the <see cref="ProjectFilter"/> class.
        /// </summary>
        /// <param name="projects">Projects to filter on.</param>
        public ProjectFilter(IEnumerable<String> projects)
        {
            // Check arguments.
            ThrowHelper.ThrowIfArgumentNull(projects, nameof(projects));

            // Initialize properties.
            this.projects = new HashSet<String>(projects, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Gets collection of fields.
        /// </summary>
        public IEnumerable<String> Fields => ["PROJECTNAME"];

        /// <summary>
        /// Filter source entities.
        /// </summary>
        /// <param name="source">Source entities.</param>
        /// <returns>Collection of entities.</returns>
        public IEnumerable<IEntity> Filter(IEnumerable<IEntity> source) => FilterByProjectName(source);

        /// <summary>
        /// Filters entities by project name.
        /// </summary>
        /// <param name="source">Collection of source entities.</param>
        /// <returns>Collection of filtered entities.</returns>
        public IEnumerable<IEntity> FilterByProjectName(IEnumerable<IEntity> source)
            => source.Where(e => projects.Contains(e["PROJECTNAME"].Value.ToString()));

        /// <summary>
        /// Determines whether the specified object is equal
        /// to this instance.
        /// </summary>
        /// <param name="other">The IEntityFilter to compare.</param>
        /// <returns>True if objects are equal, otherwise false.</returns>
        public Boolean Equals(IEntityFilter other)
        {
            // Only another ProjectFilter can match; any other filter kind, or null, is unequal
            // even if it would select the same entities.
            if (other is not ProjectFilter filter)
            {
                return false;
            }

            // Equality is by set content, so order and case of the names do not matter: {"A","b"}
            // equals {"B","a"}.
            return this.projects.SetEquals(filter.projects);
        }

        [SuppressMessage("Usage", "CA1065:Do not raise exceptions in unexpected locations", Justification = "No way to convert inputsource to entityfilter")]
        public override Boolean Equals(Object? obj)
        {
            IEntityFilter? other = obj as IEntityFilter;
            return Equals(other);
        }

        /// <summary>
        /// A constant hash keeps equal filters in the same bucket whatever their contents, at the
        /// cost of every filter sharing one bucket in hashed collections.
        /// </summary>
        public override Int32 GetHashCode()
        {
            return 1;
        }

        public override String ToString()
        {
            // Element order follows the set and is not guaranteed, so this text is for display and
            // must not be used to compare filters.
            return String.Join("|", this.projects);
        }
    }

    /// <summary>
    /// Telerik Kendo field descriptors filter.
    /// </summary>
    internal class TelerikFieldDescriptorsFilter : IEntityFilter
    {
        /// <summary>
        /// Lazy so the per-field predicates are compiled only when first needed, not when the
        /// filter is built.
        /// </summary>
        private readonly Lazy<Dictionary<String, Predicate<DynamicObject>>> fieldConditions;
        /// <summary>
        /// Kept as text so ToString and Equals work without compiling the conditions.
        /// </summary>
        private readonly List<String> filterExpressions;

        /// <summary>
        /// Initializes a new instance of the <see cref="TelerikFieldDescriptorsFilter"/> class.
        /// </summary>
        /// <param name="expression">An expression defining all aspects of the filter.</param>
        public TelerikFieldDescriptorsFilter(Expression expression)
        {
            // Check arguments.
            ThrowHelper.ThrowIfArgumentNull(expression, nameof(expression));

            // Initialize properties.
            var propertyLambdas = GetPropertyLambdaExpressions(expression).ToList();
            // The lambdas are materialised once so the text list and the lazily built conditions
            // come from the same expressions.
            this.filterExpressions = propertyLambdas.Select(kvp => kvp.Value.ToString()).ToList();
            // The condition dictionary is built on first use; an invalid lambda body therefore
            // fails there rather than in the constructor.
            this.fieldConditions = new Lazy<Dictionary<String, Predicate<DynamicObject>>>(() => BuildFieldConditionsFromExpression(propertyLambdas));
        }

        /// <summary>
        /// Gets collection of fields.
        /// </summary>
        public IEnumerable<String> Fields => this.fieldConditions.Value.Keys;

        /// <summary>
        /// Filter source entities.
        /// </summary>
        /// <param name="source">Source entities.</param>
        /// <returns>Collection of entities.</returns>
        public IEnumerable<IEntity> Filter(IEnumerable<IEntity> source)
        {
            // Check arguments.
            ThrowHelper.ThrowIfArgumentNull(source, nameof(source));

            // With no field conditions every entity passes, and the source is returned unchanged.
            if (this.fieldConditions.Value.Count == 0)
            {
                return source;
            }

            // Entities that are not DynamicObject are dropped, since the compiled predicates take
            // a DynamicObject; an entity must pass every field condition to be kept.
            return source.OfType<DynamicObject>()
                .Where(entity => this.fieldConditions.Value.Values.All(fieldCondition => fieldCondition(entity)))
                .OfType<IEntity>();
        }

        /// <summary>
        /// Filters entities by project name.
        /// </summary>
        /// <param name="source">Collection of source entities.</param>
        /// <returns>Collection of filtered entities.</returns>
        public IEnumerable<IEntity> FilterByProjectName(IEnumerable<IEntity> source)
        {
            // Check arguments.
            ThrowHelper.ThrowIfArgumentNull(source, nameof(source));

            // Attempt to get project name condition from field conditions.
            if (!this.fieldConditions.Value.TryGetValue("PROJECTNAME", out var projectNameCondition))
            {
                // Without a condition on PROJECTNAME nothing is returned, not everything, so
                // callers get an empty set rather than an unfiltered one.
                return Enumerable.Empty<IEntity>();
            }

            // Apply project name condition.
            return source.OfType<DynamicObject>().Where(entity => projectNameCondition(entity)).OfType<IEntity>();
        }

        /// <summary>
        /// Gets the filter expression.
        /// </summary>
        /// <returns>Text representing the filter expression.</returns>
        public override String ToString()
        {
            return String.Join(" | ", this.filterExpressions);
        }

        /// <summary>
        /// Determines whether the specified object is equal
        /// to this instance.
        /// </summary>
        /// <param name="other">The IEntityFilter to compare.</param>
        /// <returns>True if objects are equal, otherwise false.</returns>
        public Boolean Equals(IEntityFilter? other)
        {
            // A null filter is never equal; any other filter kind can match if its text is the
            // same.
            if (other is null)
            {
                return false;
            }

            // Two filters are equal when their joined expression texts match exactly, so
            // filters of different kinds can be equal when their text matches.
            return this.ToString().Equals(other.ToString(), StringComparison.Ordinal);
        }

        [SuppressMessage("Usage", "CA1065:Do not raise exceptions in unexpected locations", Justification = "No way to convert inputsource to entityfilter")]
        public override Boolean Equals(Object? obj)
        {
            IEntityFilter? other = obj as IEntityFilter;
            return Equals(other);
        }

        /// <summary>
        /// Constant so filters equal by text always share a hash code.
        /// </summary>
        public override Int32 GetHashCode()
        {
            return 1;
        }

        /// <summary>
        /// Keys compare ignoring case, so conditions on "Name" and "NAME" go to one entry.
        /// </summary>
        private static Dictionary<String, Predicate<DynamicObject>> BuildFieldConditionsFromExpression(IEnumerable<KeyValuePair<string, LambdaExpression>> propertyLambdas)
        {
            var fieldConditions = new Dictionary<String, Predicate<DynamicObject>>(StringComparer.OrdinalIgnoreCase);
            // Several conditions on one field are combined with AND in input order; the second is
            // only evaluated when the first passes.
            foreach (var kvp in propertyLambdas)
            {
                // Compile lamda to filter.
                var newCondition = Expression.Lambda<Predicate<DynamicObject>>(kvp.Value.Body, kvp.Value.Parameters).Compile();

                // Check if condition already exists.
                if (fieldConditions.TryGetValue(kvp.Key, out var existingCondition))
                {
                    // Extend the filter.
                    fieldConditions[kvp.Key] = (e) => existingCondition(e) && newCondition(e);
                }
                else
                {
                    // Add filter.
                    fieldConditions[kvp.Key] = newCondition;
                }
            }

            // An empty input gives an empty dictionary, which makes Filter pass everything
            // through.
            return fieldConditions;
        }

        /// <summary>
        /// Lambdas with no bound property name are dropped, so they neither filter nor appear in
        /// ToString.
        /// </summary>
        private static IEnumerable<KeyValuePair<String, LambdaExpression>> GetPropertyLambdaExpressions(Expression expression)
        {
            return expression.GetPropertyFilters()
                 .Select(lambda => new KeyValuePair<String, LambdaExpression>(lambda.GetBoundProperty(), lambda))
                 .Where(kvp => !String.IsNullOrEmpty(kvp.Key));
        }
    }
}
