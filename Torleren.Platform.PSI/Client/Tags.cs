namespace Torleren.Platform.PSI.Client
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// A tag that clients resolve while they use it.
    /// </summary>
    public interface ITag
    {
        TagReference Reference { get; }

        void Resolve();

        void Unresolve();
    }

    /// <summary>
    /// A tag's data type: the element type and, for an array tag, its number of elements.
    /// </summary>
    public class TypeDescriptor
    {
        public TypeDescriptor(TypeCode type, int arraySize = 0)
        {
            Type = type;
            ArraySize = arraySize;
        }

        public TypeCode Type { get; }

        public int ArraySize { get; }

        public bool IsArray => ArraySize > 0;
    }

    /// <summary>
    /// What every tag shares: its reference, its data type and how many users have it resolved.
    /// </summary>
    public abstract class BaseTag : ITag
    {
        private int resolveCount;

        protected BaseTag(TagReference reference, TypeDescriptor dataType)
        {
            Reference = reference ?? throw new ArgumentNullException(nameof(reference));
            DataType = dataType;
        }

        public TagReference Reference { get; }

        public TypeDescriptor DataType { get; }

        public int ResolveCount => resolveCount;

        public virtual void Resolve()
        {
            resolveCount++;
        }

        public virtual void Unresolve()
        {
            if (resolveCount > 0)
            {
                resolveCount--;
            }
        }
    }

    /// <summary>
    /// The definition of a tag held in the client process itself.
    /// </summary>
    public class LocalTagDefinition
    {
        public LocalTagDefinition(string name, TypeDescriptor dataType)
        {
            Name = name;
            DataType = dataType;
        }

        public string Name { get; }

        public TypeDescriptor DataType { get; }
    }

    /// <summary>
    /// A tag held in the client process; its value is what was last written to it.
    /// </summary>
    public class LocalTag : BaseTag
    {
        public LocalTag(LocalTagDefinition definition)
            : base(new TagReference(definition.Name), definition.DataType)
        {
            Value = new TagValue(null, Quality.BadGeneral, new Timestamp(DateTime.UtcNow));
        }

        public TagValue Value { get; set; }
    }

    /// <summary>
    /// The tags that count against the licence: each tag once, with its number of points (elements).
    /// </summary>
    public class LicensedTags
    {
        private readonly Dictionary<string, int> points = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        public int Count
        {
            get
            {
                lock (points)
                {
                    return points.Values.Sum();
                }
            }
        }

        /// <summary>Adds a tag; a tag added again keeps its first count.</summary>
        public void Add(TagReference reference, int numElements)
        {
            lock (points)
            {
                if (!points.ContainsKey(reference.ToString()))
                {
                    points.Add(reference.ToString(), numElements);
                }
            }
        }
    }

    public class RemoteTagAddedEventArgs : EventArgs
    {
        public RemoteTagAddedEventArgs(TagReference reference)
        {
            Reference = reference;
        }

        public TagReference Reference { get; }
    }
}
