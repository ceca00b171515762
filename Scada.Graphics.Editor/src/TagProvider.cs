/*
 * Supplies tag-name autocompletion and validation from a cached SCADA tag database. Names are
 * dot-separated paths that may start with a cluster name, continue through equipment levels and
 * end in a variable tag, optionally followed by an extension element and an extension item.
 * GetTags lists top-level choices, GetTagProperties lists what may follow a partial path, and
 * IsValidTag checks a full path. All three read the current cache on each call and resolve names
 * through LookupTag, LookupEquipments and LookupItem. The ClusterReplication ini setting, read
 * once at construction, decides how items with no cluster are treated.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ArchestrA.Visualization.GraphicLibrary.Interfaces;
using IBrowseV2.ASB.Consumers.Browse.V2.Contracts;
using JaldeMex.Common.IniFile;
using JaldeMex.SCADASystem;
using JaldeMex.SCADASystem.Interfaces;

namespace JaldeMex.Graphics.Editor
{
    internal sealed class TagProvider : ITagProviderFactory, ITagProvider
    {
        /// <summary>
        /// Upper bound on entries returned by the list methods; Take applies it after all sources
        /// are concatenated, so clusters and equipment fill the list before tags do.
        /// </summary>
        private const int MaxListItems = 10_000;

        private readonly ITagCacheProvider tagCacheProvider;
        /// <summary>
        /// When true and more than one cluster exists, an item with an empty cluster is reachable
        /// through any cluster prefix but hidden from unprefixed lookups. It is read with a default
        /// of false.
        /// </summary>
        private readonly bool clusterReplication;

        public TagProvider(IServiceProvider serviceProvider)
        {
            tagCacheProvider = serviceProvider.GetService<ITagCacheProvider>();
            ITorlerenIniFile iniFile = serviceProvider.GetService<ITorlerenIniFile>();
            clusterReplication = iniFile.IniFile.GetBoolean("General", "ClusterReplication", false);
        }

        /// <summary>
        /// No named applications are offered; CreateTagProvider ignores its argument and returns
        /// this same instance for any name.
        /// </summary>
        IEnumerable<string> ITagProviderFactory.Applications => Enumerable.Empty<string>();

        public ITagProvider CreateTagProvider(string application)
        {
            return this;
        }

        public IEnumerable<AutoCompleteInfo> GetTags()
        {
            // The cache is fetched on every call, so results follow its latest state; a null cache
            // yields an empty list.
            ITagCache tagCache = tagCacheProvider.GetCache();
            if (tagCache == null)
            {
                return Enumerable.Empty<AutoCompleteInfo>();
            }

            bool isSingleCluster = tagCache.Clusters.Count == 1;

            // The three sequences are lazy and are evaluated only when the caller enumerates the
            // result.
            IEnumerable<AutoCompleteInfo> clusters  = tagCache.Clusters.Select(c => 
                new AutoCompleteInfo(AutoCompleteType.Folder, c));

            IEnumerable<AutoCompleteInfo> equipments = tagCache.Equipments
                .Select(g => new AutoCompleteInfo(AutoCompleteType.Equipment, g.Key));

            // A tag name is offered at top level only when IsValidTopLevelItem accepts its group,
            // which needs exactly one tag with that name. Names shared by several tags are left
            // out and are reached only through a cluster or equipment prefix. The first entry's
            // data type picks the type shown.
            IEnumerable<AutoCompleteInfo> tags = tagCache.VariableTagsByName
                .Where(g => IsValidTopLevelItem(g, isSingleCluster))
                .Select(g => new AutoCompleteInfo(ToAutoCompleteType(g.First().DataType), g.Key));

            return clusters.Concat(equipments).Concat(tags).Take(MaxListItems);
        }

        public IEnumerable<AutoCompleteInfo> GetTagProperties(string tagName)
        {
            var tagNames = new List<AutoCompleteInfo>();

            ITagCache tagCache = tagCacheProvider.GetCache();
            if (tagCache == null)
            {
                return tagNames;
            }

            // Split yields an empty segment for leading, trailing or doubled dots, as in "Pump1.",
            // so such input lists nothing.
            string[] tagParts = tagName.Split('.');
            if (tagParts.Any(p => p.Length == 0))
            {
                return tagNames;
            }

            int offset = 0;
            int lastOffset = tagParts.Length - 1;
            bool isSingleCluster = tagCache.Clusters.Count == 1;

            string cluster = null;
            // A first segment naming a cluster fixes the cluster for all later lookups and is
            // skipped. For "C1" alone, offset becomes 1, past lastOffset 0, and every equipment
            // and tag in C1 or with no cluster is listed, whatever the replication setting.
            if (tagCache.Clusters.Contains(tagParts[0]))
            {
                cluster = tagParts[0];
                if (++offset > lastOffset)
                {
                    IEnumerable<AutoCompleteInfo> equipments = tagCache.Equipments.SelectMany(g => g)
                        .Where(e => string.Equals(e.Cluster, cluster, StringComparison.CurrentCultureIgnoreCase) ||
                                    string.IsNullOrEmpty(e.Cluster))
                        .Select(e => new AutoCompleteInfo(AutoCompleteType.Equipment, e.Name));

                    IEnumerable<AutoCompleteInfo> tags = tagCache.VariableTagsByName.SelectMany(g => g)
                        .Where(t => string.Equals(t.Cluster, cluster, StringComparison.CurrentCultureIgnoreCase) ||
                                    string.IsNullOrEmpty(t.Cluster))
                        .Select(t => new AutoCompleteInfo(ToAutoCompleteType(t.DataType), t.Name));

                    return equipments.Concat(tags).Take(MaxListItems);
                }
            }

            // Treats the segments after any cluster prefix as an equipment path; "C1.Area.Pump"
            // gives offset 1 and count 2.
            IEnumerable<EquipmentInfo> equipmentInfos = LookupEquipments(tagParts, offset, lastOffset - offset + 1, tagCache.Equipments, cluster, isSingleCluster);

            // Children of every matched equipment are merged case-insensitively, because one path
            // can match an equipment in each of several clusters.
            tagNames.AddRange(equipmentInfos.SelectMany(p => p.Children.Keys).Distinct(StringComparer.CurrentCultureIgnoreCase)
                .Select(e => new AutoCompleteInfo(AutoCompleteType.Equipment, e)));
            // Without a cluster prefix in a multi-cluster system, items with an empty cluster are
            // dropped. Items repeated across clusters collapse by name via TagItemComparer.
            tagNames.AddRange(equipmentInfos.SelectMany(p => p.Items).Where(t => isSingleCluster || cluster != null || !string.IsNullOrEmpty(t.Cluster))
                .Distinct(TagItemComparer.Instance)
                .Select(t => new AutoCompleteInfo(ToAutoCompleteType(t.DataType), t.Item)));

            bool valueOnly = false;
            // When no equipment matched and at least two segments remain, the last one may be an
            // extension. A trailing extension item ends the path, so the still-empty list is
            // returned. A trailing extension element is stripped, so the tag before it is looked
            // up and only value-level items are offered.
            if (equipmentInfos.Count() == 0 && lastOffset > offset)
            {
                if (TagConstants.ExtensionItems.Contains(tagParts[lastOffset]))
                {
                    return tagNames;
                }

                if (TagConstants.ExtensionElements.Contains(tagParts[lastOffset]))
                {
                    --lastOffset;
                    valueOnly = true;
                }
            }

            // A found tag offers its extension elements unless one was already typed, then the
            // extension items other than "v", then "v" typed with the tag's own data type.
            TagInfo tagInfo = LookupTag(tagParts, offset, lastOffset - offset + 1, tagCache.VariableTagsByName, tagCache.VariableTagsByEquipment, cluster, isSingleCluster);
            if (tagInfo != null)
            {
                if (!valueOnly)
                {
                    tagNames.AddRange(extensionElementInfos);
                }

                tagNames.AddRange(extensionItemExcludingValueInfos);
                tagNames.Add(new AutoCompleteInfo(ToAutoCompleteType(tagInfo.DataType), "v"));
            }

            // In the valueOnly case no equipment matched, so the list holds only extension items
            // and "v" and is returned without the cap.
            if (valueOnly)
            {
                return tagNames;
            }

            return tagNames.Take(MaxListItems);
        }

        public bool IsValidTag(string tagName)
        {
            ITagCache tagCache = tagCacheProvider.GetCache();
            if (tagCache == null)
            {
                return false;
            }

            // Parses the path as GetTagProperties does but requires a complete tag: a bare cluster
            // name, or a path left empty once its extensions are stripped, is rejected.
            string[] tagParts = tagName.Split('.');
            if (tagParts.Any(p => p.Length == 0))
            {
                return false;
            }

            int offset = 0;
            int lastOffset = tagParts.Length - 1;

            string cluster = null;
            if (tagCache.Clusters.Contains(tagParts[0]))
            {
                cluster = tagParts[0];
                if (++offset > lastOffset)
                {
                    return false;
                }
            }

            // The extension item is checked first because it is the last segment when both
            // extensions are present.
            if (TagConstants.ExtensionItems.Contains(tagParts[lastOffset]))
            {
                if (--lastOffset < offset)
                {
                    return false;
                }
            }

            if (TagConstants.ExtensionElements.Contains(tagParts[lastOffset]))
            {
                if (--lastOffset < offset)
                {
                    return false;
                }
            }

            // For "C1.Area.Pump.<element>.<item>", both extensions are stripped, leaving offset 1
            // and lastOffset 2, so LookupTag joins "Area.Pump" for the equipment-qualified lookup.
            TagInfo tagInfo = LookupTag(tagParts, offset, lastOffset - offset + 1, tagCache.VariableTagsByName,
                tagCache.VariableTagsByEquipment, cluster, tagCache.Clusters.Count == 1);
            return tagInfo != null;
        }

        /// <summary>
        /// Built once with ToArray so every call shares the same instances instead of re-running
        /// the projection.
        /// </summary>
        private static readonly IEnumerable<AutoCompleteInfo> extensionElementInfos = TagConstants.ExtensionElements
            .Select(e => new AutoCompleteInfo(AutoCompleteType.ExtensionElement, e)).ToArray();
        
        /// <summary>
        /// "v" is left out because GetTagProperties adds it per tag with that tag's data type; "q"
        /// becomes a status entry and each other item a date-time entry.
        /// </summary>
        private static readonly IEnumerable<AutoCompleteInfo> extensionItemExcludingValueInfos = TagConstants.ExtensionItems.Exclude("v")
            .Select(i => new AutoCompleteInfo(i == "q" ? AutoCompleteType.ExtensionStatus : AutoCompleteType.DateTime, i)).ToArray();

        /// <summary>
        /// Every integral TypeCode listed maps to Integer; codes not listed, such as SByte, Char
        /// and Decimal, fall to Unknown.
        /// </summary>
        private static AutoCompleteType ToAutoCompleteType(TypeCode dataType)
        {
            switch (dataType)
            {
                case TypeCode.Boolean:
                    return AutoCompleteType.Boolean;

                case TypeCode.Byte:
                case TypeCode.Int16:
                case TypeCode.UInt16:
                case TypeCode.Int32:
                case TypeCode.UInt32:
                case TypeCode.Int64:
                case TypeCode.UInt64:
                    return AutoCompleteType.Integer;
                
                case TypeCode.Single:
                    return AutoCompleteType.Single;
                
                case TypeCode.Double:
                    return AutoCompleteType.Double;
                
                case TypeCode.String:
                    return AutoCompleteType.String;
                
                case TypeCode.DateTime:
                    return AutoCompleteType.DateTime;

                default:
                    return AutoCompleteType.Unknown;
            }
        }

        /// <summary>
        /// With replication on and several clusters, the lone item must also carry a cluster, so a
        /// shared cluster-less item is not offered at top level.
        /// </summary>
        private bool IsValidTopLevelItem<T>(IGrouping<string, T> items, bool isSingleCluster)
            where T : IClusterItem
        {
            if (items.Count() != 1)
            {
                return false;
            }

            if (!isSingleCluster && clusterReplication)
            {
                if (string.IsNullOrEmpty(items.Single()?.Cluster))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// A single segment is looked up by tag name. Longer paths are joined back with dots and
        /// looked up by equipment-qualified name, so parts ["Area","Pump"] give the key
        /// "Area.Pump". A missing key yields an empty sequence, which LookupItem turns into null.
        /// </summary>
        private TagInfo LookupTag(string[] parts, int offset, int count, ILookup<string, TagInfo> nameLookup,
            ILookup<string, TagInfo> equipmentLookup, string cluster, bool isSingleCluster)
        {
            IEnumerable<TagInfo> roots;

            if (count == 1)
            {
                roots = nameLookup[parts[offset]];
            }
            else
            {
                string item = string.Join(".", parts.Skip(offset).Take(count));
                roots = equipmentLookup[item];
            }

            return LookupItem(roots, cluster, isSingleCluster);
        }

        /// <summary>
        /// Resolves the first segment to root equipment and walks the rest with FindChild. Without
        /// a cluster it tries each root's own cluster, so a path present in several clusters yields
        /// several results. With a cluster it tries that cluster and, under replication in a
        /// multi-cluster system, also the cluster-less root.
        /// </summary>
        private IEnumerable<EquipmentInfo> LookupEquipments(string[] parts, int offset, int count,
            ILookup<string, EquipmentInfo> rootLookup, string cluster, bool isSingleCluster)
        {
            var roots = rootLookup[parts[offset]];
            var equipments = new List<EquipmentInfo>();

            void AddEquipment(string specificCluster)
            {
                EquipmentInfo equipment = LookupItem(roots, specificCluster, isSingleCluster);
                if (count != 1)
                {
                    // Skip(offset + 1) takes every segment after the root to the end of parts,
                    // which matches the count the callers pass.
                    equipment = equipment?.FindChild(parts.Skip(offset + 1));
                }

                if (equipment != null)
                {
                    equipments.Add(equipment);
                }
            }

            if (cluster == null)
            {
                foreach (EquipmentInfo root in roots)
                {
                    AddEquipment(root.Cluster);
                }
            }
            else
            {
                AddEquipment(cluster);

                if (!isSingleCluster && clusterReplication)
                {
                    // if clusterReplication enabled, also check General cluster
                    AddEquipment(string.Empty);
                }
            }

            return equipments;
        }

        /// <summary>
        /// Returns the single item for the cluster, or null when the match is missing or ambiguous.
        /// Without a cluster, a lone item is returned unless replication is on in a multi-cluster
        /// system and the item has no cluster.
        /// </summary>
        private T LookupItem<T>(IEnumerable<T> items, string cluster, bool isSingleCluster) where T : class, IClusterItem
        {
            if (cluster != null)
            {
                IEnumerable<T> clusterItems = items.Where(t => string.Equals(t.Cluster, cluster, StringComparison.CurrentCultureIgnoreCase));
                if (clusterItems.Count() == 1)
                {
                    return clusterItems.Single();
                }

                // With replication on, two clusters and one cluster-less "Pump1", "C1.Pump1"
                // resolves through this fallback, while plain "Pump1" gives null in the else
                // branch.
                if (isSingleCluster || clusterReplication)
                {
                    // if clusterReplication enabled, also check General cluster
                    clusterItems = items.Where(t => string.IsNullOrEmpty(t.Cluster));
                    if (clusterItems.Count() == 1)
                    {
                        return clusterItems.Single();
                    }
                }
            }
            else if (items.Count() == 1)
            {
                T item = items.Single();
                if ((isSingleCluster || !clusterReplication || !string.IsNullOrEmpty(item?.Cluster)))
                {
                    return item;
                }
            }

            return null;
        }

        /// <summary>
        /// Treats tags as equal when their Item names match case-insensitively in the current
        /// culture. The hash comes from the same comparer, so Distinct groups them consistently.
        /// </summary>
        private sealed class TagItemComparer : IEqualityComparer<TagInfo>
        {
            public static TagItemComparer Instance { get; } = new TagItemComparer();

            public bool Equals(TagInfo x, TagInfo y)
            {
                if (ReferenceEquals(x, y))
                {
                    return true;
                }

                if (x is null || y is null)
                {
                    return false;
                }

                return string.Equals(x.Item, y.Item, StringComparison.CurrentCultureIgnoreCase);
            }

            public int GetHashCode(TagInfo obj)
            {
                return StringComparer.CurrentCultureIgnoreCase.GetHashCode(obj.Item);
            }
        }
    }
}
