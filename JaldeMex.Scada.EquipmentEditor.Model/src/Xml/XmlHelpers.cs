/*
 * Builds the XML elements of a tag generation spec. Array helpers wrap their arguments into a
 * ToProperty, Select or Split call in the same brace syntax that FieldValueParser reads. Other
 * helpers make load fields and named string, calculator or array entries from key/value pairs.
 */
using System.Collections.Generic;
using System.Xml.Linq;
using NLog;

namespace JaldeMex.Scada.EquipmentEditor.Model.Xml
{
    public class XmlHelpers
    {
        public static XElement ParamArray(string name, string source, char valueSep, char paramSep)
        {
            // Source "{param}" with '=' and ';' gives {ToProperty('{param}','=',';')}. Arguments
            // are quoted without escaping, so they must not contain a single quote.
            return NamedElement("array", name, string.Format("{{ToProperty('{0}','{1}','{2}')}}", source, valueSep, paramSep));
        }

        public static XElement SelectArray(string name, string fields, string expression)
        {
            return NamedElement("array", name, string.Format("{{Select('{0}','{1}')}}", fields, expression));
        }

        public static XElement SplitArray(string name, string source)
        {
            // The split separator is always a comma.
            return NamedElement("array", name, string.Format("{{Split('{0}',',')}}", source));
        }

        public static XElement NamedElement(string elementType, string nameAttr, string value = null)
        {
            var el = new XElement(elementType, new XAttribute("name", nameAttr));
            // Without a value the element is left empty.
            if (value != null)
                el.Value = value;
            return el;
        }

        public static XElement LoadField(string fieldName, string value)
        {
            // The element always carries load="true".
            return new XElement("field", new XAttribute("name", fieldName), new XAttribute("load", "true"))
            { Value = value };
        }

        public static XElement WriteStringXml(KeyValuePair<string, string> inputSectionString)
        {
            return new XElement("string", new XAttribute("name", inputSectionString.Key)) { Value = inputSectionString.Value };
        }

        public static XElement WriteCalculatorXml(KeyValuePair<string, string> inputSectionString)
        {
            return new XElement("calculator", new XAttribute("name", inputSectionString.Key)) { Value = inputSectionString.Value };
        }

        public static XElement WriteArrayXml(KeyValuePair<string, string> inputSectionArray)
        {
            return new XElement("array", new XAttribute("name", inputSectionArray.Key)) { Value = inputSectionArray.Value };
        }
    }
}
