using System;
using System.Collections.Generic;
using System.Linq;
using JaldeMex.CtDraw.Composition.Model;

namespace JaldeMex.CtDraw.Composition
{
    /// <summary>
    /// Helper for migrating <see cref="IVisualTypedValue"/>'s to the latest version definition provided by <see cref="IVisualTemplate"/>
    /// </summary>
    internal class ParameterValuesMigrationHelper
    {
        #region Private
        private readonly Dictionary<string, Dictionary<string, object>> parameterMigrations;
        #endregion

        /// <summary>
        /// Initializes an instance of <see cref="ParameterValuesMigrationHelper"/>
        /// </summary>
        /// <param name="visualTemplate">The <see cref="IVisualTemplate"/> whose <see cref="ParameterDefinition"/> to migrate values to</param>
        public ParameterValuesMigrationHelper(IVisualTemplate visualTemplate)
        {
            // Only parameters that the template defines get a migration table. Parameter names are
            // compared ignoring case.
            parameterMigrations = visualTemplate.Parameters.ToDictionary(kvp => kvp.Key, kvp => new Dictionary<string, object>(), StringComparer.OrdinalIgnoreCase);
            TemplateId = visualTemplate.Guid;
        }

        /// <summary>
        /// The Id of the <see cref="IVisualTemplate"/> whose <see cref="ParameterDefinition"/> to migrate values to
        /// </summary>
        public Guid TemplateId
        {
            get;
            private set;
        }

        /// <summary>
        /// Applies any needed parameter migrations to the specified parameter values
        /// </summary>
        /// <param name="parameterValues">The parameter values to migrate if needed</param>
        /// <returns>The migrated parameter values</returns>
        public IReadOnlyDictionary<string, object> ApplyMigratedParameterValues(IReadOnlyDictionary<string, object> parameterValues)
        {
            var migratedVisualParameters = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            foreach (var parameter in parameterValues.Keys)
            {
                var value = parameterValues[parameter];
                var migratedValue = value;
                Dictionary<string, object> parameterMigration;
                object migratedParameterValue;
                // Old values are matched by their invariant string form, so 1 and "1" map to the
                // same entry. A null value throws on ToInvariantString.
                if (parameterMigrations.TryGetValue(parameter, out parameterMigration) && parameterMigration.TryGetValue(value.ToInvariantString(), out migratedParameterValue))
                {
                    migratedValue = migratedParameterValue;
                }
                // Parameters without a matching migration are copied through unchanged.
                migratedVisualParameters[parameter] = migratedValue;
            }
            return migratedVisualParameters;
        }

        /// <summary>
        /// Adds a parameter value migration for this <see cref="IVisualTemplate"/>
        /// </summary>
        /// <param name="parameter">The parameter to add the migration for</param>
        /// <param name="oldValue">The value to be migrated</param>
        /// <param name="newValue">The value to be migrated to</param>
        public void AddParameterValueMigration(string parameter, object oldValue, object newValue)
        {
            Dictionary<string, object> parameterMigration;
            // A migration for a parameter the template does not define is dropped silently. Adding
            // the same old value again replaces the earlier target.
            if (parameterMigrations.TryGetValue(parameter, out parameterMigration))
            {
                parameterMigration[oldValue.ToInvariantString()] = newValue;
            }
        }
    }
}
