using System;

namespace JaldeMex.ConfigBrowseProvider.Interfaces
{
    /// <summary>An entity that tells when it last changed.</summary>
    public interface ITimestampedEntity
    {
        DateTimeOffset LastModified { get; }
    }
}
