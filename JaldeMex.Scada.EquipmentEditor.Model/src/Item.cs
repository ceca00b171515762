/*
 * Groups named elements under an item of an equipment type. FromField reuses the type's item whose
 * name matches the field value. DuplicateAndMove copies an item into another type and renames each
 * element to avoid clashes there.
 */
using System.Collections.Generic;
using System.Linq;

namespace JaldeMex.Scada.EquipmentEditor.Model
{
    public class Item
    {
        private readonly List<Element> _elements = new List<Element>();
        
        public string Name { get; set; }

        public List<Element> Elements { get { return _elements; } }

        public EquipmentType Type { get; set; }

        public static Item FromField(Field field, EquipmentType type)
        {
            var itemName = field.Value;
            // Matching ignores case. When nothing matches, a new item is returned but not added to
            // type.Items.
            var result = type.Items.FirstOrDefault(i => i.Name.Equals(itemName, System.StringComparison.InvariantCultureIgnoreCase)) ?? new Item { Name = itemName, Type = type };
            return result;
        }

        public Item DuplicateAndMove(EquipmentType newType, string itemName, bool clearTagGenLinkField)
        {
            Item newItem = new Item
            {
                Name = itemName,
                Type = newType,
            };

            // Element names are made unique against every element of every item already in
            // newType. If "pump" is taken, the copy becomes "pump_1".
            newItem.Elements.AddRange(
                Elements
                .Select(
                    e => e.DuplicateAndMove(newItem, e.Name.MakeUnique("{0}_{1}", n => newType.Items.SelectMany(i => i.Elements).Any(el => el.Name.Equals(n, System.StringComparison.InvariantCultureIgnoreCase))), clearTagGenLinkField)
                )
            );
            return newItem;
        }

        public bool GeneratedByEquipmentEditor { get; set; }
    }
}
