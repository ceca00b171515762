/*
 * A named parameter with a default value and options, belonging to a ParameterGroup that supplies
 * its path.
 */
using System.Collections.Generic;

namespace JaldeMex.Scada.EquipmentEditor.Model
{
    public class Parameter
    {
        public string Name { get; set; }
        public string Default { get; set; }
        public List<string> Options { get; set; }
        public ParameterGroup Group { get; set; }
        
        /// <summary>
        /// Group path "equipment", group name "param_list" and name "speed" give
        /// "equipment.param_list[speed]". Group must be set.
        /// </summary>
        public string Path { get { return string.Format("{0}.{1}[{2}]", Group.Path, Group.Name, Name); } }
        public bool Unreferenced { get; set; }

        /// <summary>
        /// The copy shares the same Options list instance as the original.
        /// </summary>
        public Parameter DuplicateAndMove(ParameterGroup newGroup)
        {
            return new Parameter
                        {
                            Default = Default,
                            Name = Name,
                            Group = newGroup,
                            Unreferenced = Unreferenced,
                            Options = Options
                        };
        }
    }
}
