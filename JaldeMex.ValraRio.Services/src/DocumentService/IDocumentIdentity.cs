/*
 * Describes a document through its Uri, its names, and its read-only and persistence flags, and
 * IEquatable<Uri> lets an identity be compared directly with a Uri.
 */
using System;

namespace JaldeMex.ValraRio.Services.DocumentService
{
    /// <summary>
    /// Identifies a document.
    /// </summary>
    public interface IDocumentIdentity : IEquatable<Uri>
    {
        Uri Uri { get; }

        string Name { get; set; }

        string Description { get; }

        bool IsReadOnly { get; set; }

        bool CanBeSaved { get; }

        bool IsPersisted { get; }

        bool CloseOnActiveProjectChanged { get; }

        IDocumentType Type { get; }
    }
}
