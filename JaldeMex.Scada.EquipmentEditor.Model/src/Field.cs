/*
 * Models one named field of an element, read from and written to a "field" XML element with
 * optional key and load attributes. When reading, the name is matched against the DBF form
 * registered for the element's DbfName. A matched form field then supplies Name and Hidden.
 * Afterwards the value is parsed, and each array lookup that resolves to a parameter of the
 * equipment type is collected in ReferencedParameters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using JaldeMex.Scada.EquipmentEditor.Model.Dbf;
using JaldeMex.Scada.EquipmentEditor.Model.Expressions;

namespace JaldeMex.Scada.EquipmentEditor.Model
{
    public class Field
    {
        private string _name;

        public string Name
        {
            get
            {
                // A linked DBF field's name wins over the stored one.
                return DbfField == null ? _name : DbfField.Name;
            }

            set
            {
                // Assigning a name drops the DBF link. ReadXml must therefore set Name before
                // DbfField, or the link is lost.
                DbfField = null;
                _name = value;
            }
        }
        public string Value { get; set; }
        public string Load { get; set; }
        public string Key { get; set; }
        public bool Hidden { get { return DbfField != null && DbfField.IsHidden; } }

        public Element Element { get; set; }
        
        private readonly List<Parameter> _referencedParameters = new List<Parameter>();
        public List<Parameter> ReferencedParameters { get { return _referencedParameters; } }

        public TorlerenForm.Field DbfField { get; set; }

        public static Field ReadXml(XElement field, Element elem, EquipmentType type)
        {
            TorlerenForm form;
            TorlerenForm.Field dbfField = null;
            // A field element without a name attribute throws here. The name is lowercased before
            // lookup and storage.
            string name = field.Attribute("name").Value.ToLowerInvariant(); //tag_name
            string key = null;
            if (field.Attributes("key").Any())//key="TAG1"
            {
                key = field.Attribute("key").Value;
            }
            string load = null;
            if (field.Attributes("load").Any())//load="true"
            {
                load = field.Attribute("load").Value;
            }


            // With no form for DbfName, form stays null, so the field stays unlinked and Hidden is
            // false.
            DbfDefinitions.Forms.TryGetValue(elem.DbfName, out form);
            if (form != null)
            {
                // The first form field whose name matches, ignoring case, is taken.
                dbfField = form.Fields.FirstOrDefault(f => f.Name.Equals(name, StringComparison.InvariantCultureIgnoreCase));
            }
            var result = new Field
            {
                Element = elem,
                Name = name,
                Value = field.Value,
                DbfField = dbfField,
                Key = key,
                Load = load,
            };
            result.GetReferencesFromValueField(type);
            return result;
        }

        public void GetReferencesFromValueField(EquipmentType type)
        {
            // A null type falls back to the owning element's item type, which needs Element and
            // its Item set.
            type = type ?? Element.Item.Type;

            var parser = new FieldValueParser();
            // The parse result is ignored, so on a malformed value any lookups read before the
            // error still count.
            parser.Parse(Value);
            foreach (var lookup in parser.Expressions.OfType<LookupExpression>())
            {
                // Lookups that match no parameter are skipped. Each call appends, so calling again
                // adds the same parameters again.
                var param = type.FindParameter(lookup);
                if (param != null)
                    ReferencedParameters.Add(param);
            }
        }

        public XElement ToXml()
        {
            // The name written is the DBF field's own name when linked. Key and load attributes
            // appear only when they are not blank.
            XElement result = new XElement("field",
                                           new XAttribute("name", Name),
                                           Value);
            if (!string.IsNullOrWhiteSpace(Key))
            {
                result.Add(new XAttribute("key", Key));
            }
            if (!string.IsNullOrWhiteSpace(Load))
            {
                result.Add(new XAttribute("load", Load));
            }
            return result;
        }
    }
}
