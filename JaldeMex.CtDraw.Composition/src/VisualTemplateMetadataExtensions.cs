using System.Collections.Generic;
using System.Linq;

using JaldeMex.CtDraw.Composition.Model;

namespace JaldeMex.CtDraw.Composition
{
    /// <summary>
    /// The visual template metadata extensions.
    /// </summary>
    public static class VisualTemplateMetadataExtensions
    {
        #region Public Methods and Operators

        /// <summary>
        /// Filters the library items which are not in the layout.
        /// </summary>
        /// <param name="metadata">
        /// The visual template metadata.
        /// </param>
        /// <param name="instanceLayout">
        /// The instance layout.
        /// </param>
        /// <returns>
        /// The new instance visual template metadata.
        /// </returns>
        public static IVisualTemplateMetadata ToInstanceMetadata(this IVisualTemplateMetadata metadata, ILayout instanceLayout)
        {
            // These references come from the layout, and an item used several times may appear
            // more than once; Any below makes repeats harmless.
            IEnumerable<ICtLibraryItemReference> usedLibraryItemReferences = LayoutLibraryItemReferenceIdentifier.Instance.IdentifyLibraryItemReferences(instanceLayout);
            // Matching uses LibraryItemReferenceComparer, not reference equality, so a layout
            // reference and a metadata key with equal names count as the same item. Each metadata
            // entry scans all used references, so the cost grows with both counts.
            IEnumerable<KeyValuePair<ICtLibraryItemReference, System.Guid>> uniqueLibraryItemVersions = metadata.LibraryItemVersions.Where(kvp => usedLibraryItemReferences.Any(reference => LibraryItemReferenceComparer.Instance.Equals(reference, kvp.Key)));
            // A new metadata object is returned with the same TemplateId and Digest; the input is
            // left unchanged. ToDictionary throws if two kept keys compare equal under the
            // comparer.
            return new VisualTemplateMetadata(metadata.TemplateId, metadata.Digest, uniqueLibraryItemVersions.ToDictionary(kvp => kvp.Key, kvp => kvp.Value, LibraryItemReferenceComparer.Instance));
        }

        #endregion Public Methods and Operators
    }
}
