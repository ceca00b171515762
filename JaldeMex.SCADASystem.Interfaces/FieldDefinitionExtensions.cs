using System;
using System.Linq;

namespace JaldeMex.SCADASystem
{
    public static class FieldDefinitionExtensions
    {
        /// <summary>
        /// The table and field a linked field takes its values from ("UNITS.NAME"); false for a field without a link.
        /// </summary>
        public static bool TryGetForeignLinkRef(this IFieldDefinition fieldDefinition, out string foreignLinkRef)
        {
            var table = fieldDefinition.RepositoryLinkPath?.LastOrDefault();
            foreignLinkRef = string.IsNullOrEmpty(table) || string.IsNullOrEmpty(fieldDefinition.RepositoryLinkField)
                ? null
                : table + "." + fieldDefinition.RepositoryLinkField;
            return foreignLinkRef != null;
        }

        /// <summary>The linked-field filter "FIELD=VALUE" as its field and value; false when there is none.</summary>
        public static bool TryParseRepositoryLinkFilter(this IFieldDefinition fieldDefinition, out string field, out string value)
        {
            var filter = fieldDefinition.RepositoryLinkFilter ?? string.Empty;
            var equals = filter.IndexOf('=');
            field = equals > 0 ? filter.Substring(0, equals).Trim() : null;
            value = equals > 0 ? filter.Substring(equals + 1).Trim() : null;
            return field != null;
        }

        /// <summary>The field definition by reference (case-insensitive); throws when the table has no such field.</summary>
        public static IFieldDefinition GetFieldDefinition(this IEntityDefinition entityDefinition, string fieldDefinitionRef)
        {
            if (!entityDefinition.TryGetFieldDefinition(fieldDefinitionRef, out IFieldDefinition fieldDefinition))
            {
                throw new ArgumentOutOfRangeException(nameof(fieldDefinitionRef), fieldDefinitionRef);
            }

            return fieldDefinition;
        }
    }

    public static class ErrorCheckExtensions
    {
        /// <summary>Throws a SCADASystemException for an error (not for success, warnings or information).</summary>
        public static void Check(this IError error)
        {
            if (error != null && error.HasError())
            {
                throw new SCADASystemException(error);
            }
        }
    }
}
