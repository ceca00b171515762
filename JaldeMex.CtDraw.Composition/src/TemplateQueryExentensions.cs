/*
 * Reads and writes fields of entities defined as "TemplateEntity" through string-keyed field
 * lookups. The query helpers filter entities by Id or by an empty Exception field, and turn the
 * Template fields into visual templates. The per-entity accessors first reject null entities and
 * entities of another definition, then cast the named field's value to its expected type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JaldeMex.Common.ThrowHelper;
using JaldeMex.CtDraw.Composition.Model;
using JaldeMex.CtDraw.Composition.VisualTemplate;
using JaldeMex.SCADASystem;

namespace JaldeMex.CtDraw.Composition
{
    public static class TemplateQueryExentensions
    {
        /// <summary>
        /// The definition name that every per-entity accessor requires before it reads a field; an
        /// entity with any other EntityDefinitionRef is rejected with an argument exception.
        /// </summary>
        private const string TemplateEntityRef = "TemplateEntity";

        public static IEnumerable<IVisualTemplate> SelectTemplates(this IQueryable<IEntity> queryable)
        {
            // Only the field lookup is part of the query; AsEnumerable moves the cast and the null
            // filter into memory, so entities whose Template value is null are dropped rather than
            // returned.
            return queryable.Select(e => e["Template"]).AsEnumerable().Select(field => (IVisualTemplate)field.Value).Where(value => value != null);
        }

        public static IQueryable<IEntity> WhereIdMatches(this IQueryable<IEntity> queryable, Guid id)
        {
            return queryable.Where(e => (Guid)e["Id"].Value == id);
        }

        public static IQueryable<IEntity> WhereIsValid(this IQueryable<IEntity> queryable)
        {
            // An entity counts as valid when its Exception field holds no value; GetException
            // reads that same field back for the entities this filter excludes.
            return queryable.Where(e => e["Exception"].Value == null);
        }

        public static Guid GetId(this IEntity templateEntity)
        {
            ThrowHelper.ThrowIfArgumentNull(templateEntity, nameof(templateEntity));
            ThrowHelper.ThrowArgumentException(templateEntity.EntityDefinitionRef != TemplateEntityRef, nameof(templateEntity), "wrong entity type");

            // Unboxing a null Id value throws here, whereas the string getters below simply return
            // null.
            return (Guid)templateEntity["Id"].Value;
        }

        public static IVisualTemplate GetTemplate(this IEntity templateEntity)
        {
            ThrowHelper.ThrowIfArgumentNull(templateEntity, nameof(templateEntity));
            ThrowHelper.ThrowArgumentException(templateEntity.EntityDefinitionRef != TemplateEntityRef, nameof(templateEntity), "wrong entity type");

            return (IVisualTemplate)templateEntity["Template"].Value;
        }

        public static string GetDigest(this IEntity templateEntity)
        {
            ThrowHelper.ThrowIfArgumentNull(templateEntity, nameof(templateEntity));
            ThrowHelper.ThrowArgumentException(templateEntity.EntityDefinitionRef != TemplateEntityRef, nameof(templateEntity), "wrong entity type");

            return (string)templateEntity["Digest"].Value;
        }

        public static string GetPath(this IEntity templateEntity)
        {
            ThrowHelper.ThrowIfArgumentNull(templateEntity, nameof(templateEntity));
            ThrowHelper.ThrowArgumentException(templateEntity.EntityDefinitionRef != TemplateEntityRef, nameof(templateEntity), "wrong entity type");

            return (string)templateEntity["Path"].Value;
        }

        public static void SetPath(this IEntity templateEntity, string newPath)
        {
            ThrowHelper.ThrowIfArgumentNull(templateEntity, nameof(templateEntity));
            ThrowHelper.ThrowArgumentException(templateEntity.EntityDefinitionRef != TemplateEntityRef, nameof(templateEntity), "wrong entity type");

            // Only the entity is checked; newPath is stored as given, without a null check.
            templateEntity["Path"].Value = newPath;
        }

        public static VisualTemplateException GetException(this IEntity templateEntity)
        {
            ThrowHelper.ThrowIfArgumentNull(templateEntity, nameof(templateEntity));
            ThrowHelper.ThrowArgumentException(templateEntity.EntityDefinitionRef != TemplateEntityRef, nameof(templateEntity), "wrong entity type");

            return (VisualTemplateException)templateEntity["Exception"].Value;
        }
    }
}
