/*
 * A named group of parameters, with its path and the ToProperty expression whose separators split
 * its stored values. ToXml emits it as an "array" element. Duplicate copies the group and moves
 * copies of its parameters into the new group.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using JaldeMex.Scada.EquipmentEditor.Model.Expressions;
using JaldeMex.Scada.EquipmentEditor.Model.Xml;

namespace JaldeMex.Scada.EquipmentEditor.Model
{
    public class ParameterGroup
    {
        public const string TopLevelParameterGroup = "param_list";
        public const string UngroupedParameterGroup = "ungrouped";

        private readonly List<Parameter> _parameters = new List<Parameter>();

        public string Name { get; set; }
        /// <summary>
        /// Path "equipment" and name "param_list" give "equipment.param_list".
        /// </summary>
        public string FullName { get { return Path + "." + Name; } }
        public List<Parameter> Parameters { get { return _parameters; } }
        public ToPropertyExpression SourceExpression { get; set; }
        
        public string Path { get; set; }

        /// <summary>
        /// Every group except exactly "equipment.param_list" counts as custom, and the comparison
        /// is case-sensitive.
        /// </summary>
        public bool IsCustom { get { return FullName != "equipment.param_list"; } }
        public bool IsTopLevel { get { return Name == TopLevelParameterGroup; } }

        public XElement ToXml(bool parameterTableEnabled)
        {
            if(parameterTableEnabled)
            {
                // For group "motors" the array text is {Select('name,value','{group}=motors')}.
                // The top-level group is named "ungrouped" and selects "{type.blank}".
                return XmlHelpers.SelectArray((IsTopLevel ? UngroupedParameterGroup : Name), "name,value", string.Format("{{group}}={0}", (IsTopLevel ? "{type.blank}" : Name)));
            }
            // Requires SourceExpression. For custom group "motors" with '=' and ';' this gives
            // {ToProperty('{equipment.param_list[motors]}','=',';')}; the top-level group uses
            // "{param}" as its source.
            return XmlHelpers.ParamArray(Name, IsCustom ? string.Format("{{equipment.param_list[{0}]}}", Name) : "{param}", SourceExpression.ValueSeparator, SourceExpression.ParamSeparator);
        }
        
        public ParameterGroup Duplicate()
        {
            var result = new ParameterGroup
            {
                Name = Name,
                Path = Path,
                SourceExpression = SourceExpression,
            };

            // The copy shares the original's SourceExpression, and each parameter copy shares its
            // Options list.
            result._parameters.AddRange(Parameters.Select(p => p.DuplicateAndMove(result)));
            return result;
        }
    }
}
