/*
 * Holds one node of a tree of equipment, with its tags in Items and its child nodes keyed by name,
 * ignoring case under the current culture; FindChild walks a sequence of child names down from
 * this node.
 */
using System.Collections.Generic;

namespace JaldeMex.Graphics.Editor
{
    sealed class EquipmentInfo : IClusterItem
    {
        public EquipmentInfo(string name, string cluster)
        {
            this.Name = name;
            this.Cluster = cluster;
        }

        public ICollection<TagInfo> Items { get; } = new List<TagInfo>();
        public IDictionary<string, EquipmentInfo> Children { get; } = new Dictionary<string, EquipmentInfo>(System.StringComparer.CurrentCultureIgnoreCase);
        public string Name { get; }
        public string Cluster { get; }

        public EquipmentInfo FindChild(IEnumerable<string> parts)
        {
            EquipmentInfo container = this;
            EquipmentInfo item = null;
            foreach (string i in parts)
            {
                // An empty parts sequence returns null rather than this node, because item starts
                // as null; the first name that is missing also returns null.
                if (!container.Children.TryGetValue(i, out item))
                {
                    return null;
                }
                container = item;
            }
            return item;
        }
    }
}
