/*
 * Models a genie, named by a dotted project.library.name string, together with its property values
 * for one equipment type. ReadXml and ToXml map it to a "genie" element with "property" children.
 * DuplicateAndMove copies the property names into a genie for another type and renames any that
 * clash with that type's existing properties.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace JaldeMex.Scada.EquipmentEditor.Model
{
    public class Genie
    {
        public string BaseGenieName { get { return _baseGenieName; }
            set {
                // The full name is always stored. It is split only when it has exactly three
                // parts: "proj.lib.valve" gives Project proj, Library lib and Name valve.
                // "lib.valve" leaves those three unchanged.
                _baseGenieName = value;
                if (!string.IsNullOrEmpty(_baseGenieName))
                {
                    var parts = _baseGenieName.Split('.');
                    if (parts.Count() == 3)
                    {
                        Project = parts[0];
                        Library = parts[1];
                        Name = parts[2];
                    }
                }
            }
        }

        public string Project { get; private set; }

        public string Library { get; private set; }

        private readonly List<GenieProperty> _genieProperties = new List<GenieProperty>();
        private string _baseGenieName = "";

        public List<GenieProperty> GenieProperties { get { return _genieProperties; } }

        public EquipmentType Type { get; set; }

        public string Name { get; private set; }


        public void AddGenieProperty(GenieProperty p)
        {
            // GenieProperty does not override Equals, so this compares references. Two properties
            // with the same name can both be added.
            if (!_genieProperties.Contains(p))
                _genieProperties.Add(p);
        }

        public static Genie ReadXml(XElement genie, EquipmentType type)
        {
            var item = new Genie
            {
                BaseGenieName = genie.Attribute("name").Value,
                Type = type
            };
            foreach (var field in genie.Elements("property"))
            {
                var f = GenieProperty.ReadXml(field, item, type);
                // ReadXml returns a new object each time, so this reference check never finds one
                // already in the list.
                if (!item.GenieProperties.Contains(f))
                {
                    item.GenieProperties.Add(f);
                }
            }
            return item;
        }

        public XNode ToXml()
        {
            // Writing needs a Type.
            if (Type == null)
                throw new System.InvalidOperationException("'No Type' is not a real type, user shouldn't be able to modify it?");

            var elementFields = GenieProperties.Select(f => f.ToXml());

            return new XElement("genie",
                                new XAttribute("name", BaseGenieName),
                                elementFields
                );
        }


        public Genie DuplicateAndMove(EquipmentType newType, string genieName, bool clearTagGenLinkField)
        {
            Genie newGenie = new Genie
            {
                BaseGenieName = genieName,
                Type = newType,
            };

            // Each name is made unique against the properties of every genie already in newType,
            // ignoring case. If "Speed" is taken, the copy becomes "Speed_1".
            newGenie.GenieProperties.AddRange(
                GenieProperties
                .Select(
                    p => p.DuplicateAndMove(newGenie, p.Name.MakeUnique("{0}_{1}", n => newType.Genies.SelectMany(i => i.GenieProperties).Any(el => el.Name.Equals(n, System.StringComparison.InvariantCultureIgnoreCase))))
                )
            );
            return newGenie;
        }
        
        public bool GeneratedByEquipmentEditor { get; set; }

        public bool HasGenieProperty(string propertyName)
        {
            foreach (var field in GenieProperties)
            {
                // Matching ignores case.
                if (field.Name.Equals(propertyName, System.StringComparison.InvariantCultureIgnoreCase))
                    return true;
            }

            return false;
        }

        public void ClearGenieProperties()
        {
            GenieProperties.Clear();
        }
    }
}
