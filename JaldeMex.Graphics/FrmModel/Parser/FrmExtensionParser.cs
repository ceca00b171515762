/*
 * Reads the form extension XML, an XDocument of Entity elements named by dbf name, and turns it
 * into plain tuples and FrmFieldExtension objects. The constructor can validate the whole document
 * against a schema file. Each query then walks the same Entity children through Entities and
 * returns a finished list, so later changes to the document do not alter results already returned.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using System.Xml.Schema;
using JaldeMex.Common.ThrowHelper;
using JaldeMex.FrmModel.Model;
using JaldeMex.SCADASystem;

namespace JaldeMex.FrmModel.Parser
{
    /// <summary>
    /// Reads the form extension document, which adds to the forms what the form file lacks:
    /// <code>
    /// &lt;FrmExtensions&gt;
    ///   &lt;Entity Name="variable" FileExtension=".xml"&gt;
    ///     &lt;PrimaryKey&gt;&lt;Field Name="NAME"/&gt;&lt;/PrimaryKey&gt;
    ///     &lt;ExpressionFields&gt;&lt;Field Name="EXPR"/&gt;&lt;/ExpressionFields&gt;
    ///     &lt;Field Name="TYPE" Index="-1" DisplayIndex="2" Category="Category_General" Description="..."
    ///            DefaultValue="DIGITAL" LimitToStandardValues="true" Basic="true" Filterable="true"
    ///            Sortable="true" ReadOnly="false"&gt;
    ///       &lt;Enumeration Value="DIGITAL" DisplayName="Digital"/&gt;
    ///     &lt;/Field&gt;
    ///   &lt;/Entity&gt;
    /// &lt;/FrmExtensions&gt;
    /// </code>
    /// Entities are named by dbf name. The document is checked against the schema when the schema file exists.
    /// </summary>
    public class FrmExtensionParser
    {
        private readonly XDocument document;

        public FrmExtensionParser(XDocument document, string schemaUri)
        {
            ThrowHelper.ThrowIfArgumentNull(document, nameof(document));
            this.document = document;
            // Validation runs only when a schema path is given and that file exists; otherwise the
            // document is used as loaded.
            if (!string.IsNullOrEmpty(schemaUri) && File.Exists(schemaUri))
            {
                var schemas = new XmlSchemaSet();
                schemas.Add(null, schemaUri);
                // The handler throws for every validation event, warnings included, so
                // construction fails on the first problem.
                document.Validate(schemas, (sender, e) => throw new XmlSchemaValidationException(e.Message, e.Exception));
            }
        }

        /// <summary>For each entity, the field names listed under the element <paramref name="keyType"/>.</summary>
        public IEnumerable<Tuple<string, IList<string>>> GetFieldKeys(string keyType)
        {
            // An entity without the keyType element is skipped, and one with the element but no
            // Field children yields an empty list. For PrimaryKey in the sample document the
            // result is ("variable", ["NAME"]).
            return this.Entities()
                .Where(entity => entity.Element(keyType) != null)
                .Select(entity => Tuple.Create(
                    (string)entity.Attribute("Name"),
                    (IList<string>)entity.Element(keyType).Elements("Field").Select(f => (string)f.Attribute("Name")).ToList()))
                .ToList();
        }

        public IEnumerable<Tuple<string, string>> GetFileExtensions()
        {
            // Only entities that carry FileExtension appear, with the value as written, such as
            // ("variable", ".xml").
            return this.Entities()
                .Where(entity => entity.Attribute("FileExtension") != null)
                .Select(entity => Tuple.Create((string)entity.Attribute("Name"), (string)entity.Attribute("FileExtension")))
                .ToList();
        }

        public IEnumerable<FrmFieldExtension> GetFieldExtensions()
        {
            // Flattens the Field children of all entities. Absent attributes default to Index -1,
            // DisplayIndex 0, empty strings, and false for LimitToStandardValues. Basic,
            // Filterable, Sortable and ReadOnly stay null, so "not stated" differs from false. An
            // Enumeration without DisplayName shows its Value. A non-numeric Index, or a bool
            // attribute other than true, false, 1 or 0, makes the cast throw FormatException.
            return this.Entities()
                .SelectMany(entity => entity.Elements("Field").Select(field => new FrmFieldExtension
                {
                    EntityRef = (string)entity.Attribute("Name"),
                    Name = (string)field.Attribute("Name"),
                    Index = (int?)field.Attribute("Index") ?? -1,
                    DisplayIndex = (int?)field.Attribute("DisplayIndex") ?? 0,
                    CategoryResourceId = (string)field.Attribute("Category") ?? string.Empty,
                    DescriptionResourceId = (string)field.Attribute("Description") ?? string.Empty,
                    DefaultValue = (string)field.Attribute("DefaultValue") ?? string.Empty,
                    Enumeration = field.Elements("Enumeration").Select(e => new EnumerationItem((string)e.Attribute("Value"), (string)e.Attribute("DisplayName") ?? (string)e.Attribute("Value"))).ToList(),
                    IsLimitedToStandardValues = (bool?)field.Attribute("LimitToStandardValues") ?? false,
                    IsBasic = (bool?)field.Attribute("Basic"),
                    Filterable = (bool?)field.Attribute("Filterable"),
                    Sortable = (bool?)field.Attribute("Sortable"),
                    ReadOnly = (bool?)field.Attribute("ReadOnly"),
                }))
                .ToList();
        }

        private IEnumerable<XElement> Entities()
        {
            // A document without a root gives no entities, and only direct children named Entity
            // in no namespace are seen.
            return this.document.Root?.Elements("Entity") ?? Enumerable.Empty<XElement>();
        }
    }
}
