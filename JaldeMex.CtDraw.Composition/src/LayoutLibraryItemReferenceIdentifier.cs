/*
 * Gathers the distinct library item definitions that a layout's contents point to, recursing
 * through groups so nested contents count. Groups add nothing themselves; each content adds its
 * Definition to a set, which is copied to an array and cleared after every call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using JaldeMex.CtDraw.Composition.Model;
using JaldeMex.CtDraw.Composition.Visitor;

namespace JaldeMex.CtDraw.Composition
{
    /// <summary>
    /// A visitor class for identifying ICtLibraryItemReferences in an ILayout.
    /// </summary>
    public class LayoutLibraryItemReferenceIdentifier : LayoutItemVisitor
    {
        /// <summary>
        /// The set uses LibraryItemReferenceComparer, so references that this comparer deems equal
        /// are kept once, and the result order follows the set's enumeration, not layout order.
        /// </summary>
        private readonly HashSet<ICtLibraryItemReference> libraryItemReferences = new HashSet<ICtLibraryItemReference>(LibraryItemReferenceComparer.Instance);
        private static readonly Lazy<LayoutLibraryItemReferenceIdentifier> lazyInstance = new Lazy<LayoutLibraryItemReferenceIdentifier>(LazyThreadSafetyMode.ExecutionAndPublication);

        public LayoutLibraryItemReferenceIdentifier()
        {
        }

        public static LayoutLibraryItemReferenceIdentifier Instance
        {
            get
            {
                return lazyInstance.Value;
            }
        }

        public IEnumerable<ICtLibraryItemReference> IdentifyLibraryItemReferences(ILayout layout)
        {
            try
            {
                foreach (var graphicItem in layout.Items)
                {
                    Visit(graphicItem);
                }

                return libraryItemReferences.ToArray();
            }
            finally
            {
                // Clearing in finally leaves the shared instance empty for the next call even when
                // a visit throws.
                libraryItemReferences.Clear();
            }
        }

        protected internal override void VisitGroup(IGroup group)
        {
            foreach (var childGraphic in group.Children)
            {
                Visit(childGraphic);
            }
        }

        protected internal override void VisitContent(IContent content)
        {
            libraryItemReferences.Add(content.Definition);
        }
    }
}
