using System;
using System.Collections.Generic;
using System.Reflection;

namespace JaldeMex.ValraRio.Controls
{
    /// <summary>
    /// Writes one value into several grid rows at once: resolves a binding path ("A.B.C") into its chain of
    /// properties and sets the last one on each row.
    /// </summary>
    internal static class GridMultiEditBehaviour
    {
        /// <summary>The chain of properties a binding path names on the type; null when a part is missing.</summary>
        public static PathProperties GetPathProperties(Type type, string path)
        {
            var properties = new List<PropertyInfo>();
            foreach (var part in path.Split('.'))
            {
                var property = type.GetProperty(part, BindingFlags.Public | BindingFlags.Instance);
                if (property == null)
                {
                    return null;
                }

                properties.Add(property);
                type = property.PropertyType;
            }

            return new PathProperties(properties.ToArray());
        }

        public static void SetCellPathValue(object item, PathProperties pathProperties, object value)
        {
            var chain = pathProperties?.Info;
            if (chain == null || chain.Length == 0)
            {
                return;
            }

            for (int i = 0; i < chain.Length - 1 && item != null; i++)
            {
                item = chain[i].GetValue(item);
            }

            if (item != null && chain[chain.Length - 1].CanWrite)
            {
                chain[chain.Length - 1].SetValue(item, value);
            }
        }

        /// <summary>The properties along a binding path, first to last.</summary>
        internal sealed class PathProperties
        {
            public PathProperties(PropertyInfo[] info)
            {
                Info = info;
            }

            public PropertyInfo[] Info { get; private set; }
        }
    }
}
