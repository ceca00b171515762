/*
 * Builds entity definitions from form blocks read through an IBlockReader plus an XML extension
 * document. The constructor parses every block into a form definition keyed by menu name, and it
 * pulls primary keys, expression fields, file extensions and per-field extensions out of the XML.
 * CreateEntityDefinitions turns each form into an entity definition and applies the extension data
 * to its fields. It then links fields that other entities point at through their repository link
 * settings.
 */
namespace JaldeMex.SCADASystem
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Xml.Linq;
    using Common.ThrowHelper;
    using FrmModel;
    using FrmModel.Model;
    using FrmModel.Parser;
    using Resources;

    public class TorlerenRepositoryDefinitionFactory
    {
        private readonly Dictionary<string, FrmFormDefinition> formDefinitions;
        private readonly List<Tuple<string, IList<string>>> entityPrimaryKeys;
        private readonly List<Tuple<string, IList<string>>> entityExpressionFields;
        private readonly List<Tuple<string, string>> entityFileExtensions;
        private readonly List<FrmFieldExtension> fieldExtensions;

        public TorlerenRepositoryDefinitionFactory(IBlockReader frmReader, XDocument frmExtensionDocument, string frmExtensionSchemaUri)
        {
            ThrowHelper.ThrowIfArgumentNull(frmReader, "frmReader");
            ThrowHelper.ThrowIfArgumentNull(frmExtensionDocument, "frmExtensionDocument");
            ThrowHelper.ThrowIfArgumentNull(frmExtensionSchemaUri, "frmExtensionSchemaUri");

            // Menu names are compared ignoring case, and Dictionary.Add throws ArgumentException
            // when two blocks share a menu name.
            formDefinitions = new Dictionary<string, FrmFormDefinition>(System.StringComparer.OrdinalIgnoreCase);
            string frmBlock = null;
            // The loop ends when TryReadNext returns false; otherwise frmBlock holds the next
            // block, filled by reference.
            while (frmReader.TryReadNext(ref frmBlock))
            {
                var formDefinition = new FrmParser(frmBlock).GetFormDefinition();
                formDefinitions.Add(formDefinition.MenuName, formDefinition);
            }

            var parser = new FrmExtensionParser(frmExtensionDocument, frmExtensionSchemaUri);
            entityPrimaryKeys = new List<Tuple<string, IList<string>>>(parser.GetFieldKeys("PrimaryKey"));
            entityExpressionFields = new List<Tuple<string, IList<string>>>(parser.GetFieldKeys("ExpressionFields"));
            entityFileExtensions = new List<Tuple<string, string>>(parser.GetFileExtensions());
            fieldExtensions = new List<FrmFieldExtension>(parser.GetFieldExtensions());
        }


        public IEnumerable<IEntityDefinition> CreateEntityDefinitions()
        {
            // All definitions are built and materialized first, because the linking pass below
            // needs every entity's fields at once.
            var entityDefinitions = formDefinitions.Values.Select(BuildEntityDefinition).ToList();

            foreach (var thisEntity in entityDefinitions)
            {
                foreach (var thisFieldDefinition in thisEntity.FieldDefinitions.OfType<TorlerenFieldDefinition>())
                {
                    foreach (var otherEntity in entityDefinitions.Where(x => x != thisEntity))
                    {
                        foreach (var otherFieldDefinition in otherEntity.FieldDefinitions)
                        {
                            // A field in another entity depends on this field when its link path
                            // names this entity and its link field names this field, both ignoring
                            // case; the check runs over every pair of fields across distinct
                            // entities.
                            if (otherFieldDefinition.RepositoryLinkPath != null &&
                                otherFieldDefinition.RepositoryLinkPath.Any(entityName => entityName.Equals(thisEntity.EntityDefinitionRef, System.StringComparison.OrdinalIgnoreCase)) &&
                                otherFieldDefinition.RepositoryLinkField.Equals(thisFieldDefinition.FieldDefinitionRef, System.StringComparison.OrdinalIgnoreCase))
                            {
                                thisFieldDefinition.AddDependentField(otherFieldDefinition);
                            }
                        }
                    }
                }
            }

            return entityDefinitions;
        }

        private IEntityDefinition BuildEntityDefinition(FrmFormDefinition formDefinition)
        {
            // Each lookup takes the first tuple whose key matches the database file name ignoring
            // case; a missing primary-key or expression entry becomes an empty list, and a missing
            // file extension becomes null.
            var primaryKeyTuple = entityPrimaryKeys.FirstOrDefault(t => t.Item1.Equals(formDefinition.DatabaseFileName, System.StringComparison.OrdinalIgnoreCase));
            var expressionFieldKeyTuple = entityExpressionFields.FirstOrDefault(t => t.Item1.Equals(formDefinition.DatabaseFileName, System.StringComparison.OrdinalIgnoreCase));
            var fileExtensionKey = entityFileExtensions.FirstOrDefault(t => t.Item1.Equals(formDefinition.DatabaseFileName, System.StringComparison.OrdinalIgnoreCase));

            var entityDefinition = new TorlerenEntityDefinition(formDefinition, (primaryKeyTuple == null) ? new List<string>() : primaryKeyTuple.Item2,
                											 (expressionFieldKeyTuple == null) ? new List<string>() : expressionFieldKeyTuple.Item2, (fileExtensionKey == null) ? null : fileExtensionKey.Item2);

            var fieldEntensions = GetFieldExtensions(formDefinition.DatabaseFileName).ToList();
            // Fields with no extension are numbered after the highest extension DisplayIndex: if
            // this entity's extensions use 1 to 4, two unmatched fields get 5 and 6, and with no
            // extensions numbering starts at 1.
            var maxIndex = fieldEntensions.Any() ? fieldEntensions.Max(x => x.DisplayIndex) : 0;
            foreach (var fieldDefinition in entityDefinition.FieldDefinitions)
            {
                if (fieldDefinition.RepositoryLinkPath != null)
                {
                    // Select is deferred, so the menu-name to file-name mapping runs each time the
                    // path is enumerated, using the form dictionary filled in the constructor.
                    fieldDefinition.RepositoryLinkPath = fieldDefinition.RepositoryLinkPath.Select(ResolveLinkedSource);
                }

                FrmFieldExtension fieldExtension;
                if (TryFindFieldExtension(fieldDefinition.EntityDefinitionRef, fieldDefinition.Index, fieldDefinition.FieldDefinitionRef, out fieldExtension))
                {
                    fieldDefinition.DisplayIndex = fieldExtension.DisplayIndex;
                    // A category resource that is not found falls back to the Other category,
                    // while a missing description resource leaves Description null.
                    fieldDefinition.Category = FieldDefinitionResources.ResourceManager.GetString(fieldExtension.CategoryResourceId) ?? FieldDefinitionResources.Category_Other;
                    fieldDefinition.Description = FieldDefinitionResources.ResourceManager.GetString(fieldExtension.DescriptionResourceId);
                    fieldDefinition.DefaultValue = fieldExtension.DefaultValue;
                    fieldDefinition.Enumeration = fieldExtension.Enumeration;
                    fieldDefinition.IsLimitedToStandardValues = fieldExtension.IsLimitedToStandardValues;
                    // Each nullable flag overrides the field's current value only when the
                    // extension sets it.
                    if (fieldExtension.IsBasic.HasValue)
                    {
                        fieldDefinition.IsBasic = fieldExtension.IsBasic.Value;
                    }

                    if (fieldExtension.Filterable.HasValue)
                    {
                        fieldDefinition.IsFilterable = fieldExtension.Filterable.Value;
                    }

                    if (fieldExtension.Sortable.HasValue)
                    {
                        fieldDefinition.IsSortable = fieldExtension.Sortable.Value;
                    }

                    if (fieldExtension.ReadOnly.HasValue)
                    {
                        fieldDefinition.ReadOnly = fieldExtension.ReadOnly.Value;
                    }
                }
                else
                {
                    // A category already set on the definition is kept; only an empty one becomes
                    // General.
                    if (string.IsNullOrEmpty(fieldDefinition.Category))
                    {
                        fieldDefinition.Category = FieldDefinitionResources.Category_General;
                    }

                    fieldDefinition.DisplayIndex = ++maxIndex;
                }
            }

            return entityDefinition;
        }

        private string ResolveLinkedSource(string menuName)
        {
            FrmFormDefinition formDefinition;
            // A menu name with no matching form is returned unchanged.
            if (!formDefinitions.TryGetValue(menuName, out formDefinition))
            {
                return menuName;
            }

            return formDefinition.DatabaseFileName;
        }

        private IEnumerable<FrmFieldExtension> GetFieldExtensions(string entityRef)
        {
            return fieldExtensions.Where(e => string.Equals(e.EntityRef, entityRef, System.StringComparison.OrdinalIgnoreCase));
        }

        private bool TryFindFieldExtension(string entityRef, int index, string fieldName, out FrmFieldExtension extension)
        {
            // An extension Index of -1 matches the field at any column index; otherwise it must
            // equal the field's index, and the first match in list order wins.
            extension = fieldExtensions.FirstOrDefault(e => string.Equals(e.EntityRef, entityRef, System.StringComparison.OrdinalIgnoreCase)
                                                             && string.Equals(e.Name, fieldName, System.StringComparison.OrdinalIgnoreCase)
                                                             && (e.Index == -1 || e.Index == index));
            return extension != null;
        }
    }
}
