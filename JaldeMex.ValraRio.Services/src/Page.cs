/*
 * Builds one node of a navigation tree: the constructor checks its arguments, stores them and
 * makes the new page the Parent of every child it is given. SelfAndDescendants then walks the tree
 * from this node downward.
 */
namespace JaldeMex.ValraRio.Services
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using JaldeMex.Common.ThrowHelper;

    /// <summary>
    /// Used to capture an aggregate root (SCADA Page) and its members (SCADA File and Meta elements)
    /// </summary>
    /// <seealso cref="JaldeMex.ValraRio.Services.INavigatable" />
    /// <seealso cref="JaldeMex.ValraRio.Services.IApplicationItem" />
    public class Page : INavigatable, IApplicationItem
    {
        public Page(string content, string commandName, Tags tags, Uri contentUri, HelpTopicId helpTopicId, params INavigatable[] children)
        {
            // Content must not be null but may be empty; commandName must be neither null nor
            // empty.
            ThrowHelper.ThrowIfArgumentNull(content, nameof(content));
            ThrowHelper.ThrowIfArgumentNullOrEmpty(commandName, nameof(commandName));

            this.Content = content;
            this.ContentUri = contentUri;
            this.Tags = tags;
            // A null children array becomes an empty sequence, so Children is never null after
            // construction.
            this.Children = children ?? Enumerable.Empty<INavigatable>();
            this.CommandName = commandName;
            this.HelpTopicId = helpTopicId;

            // Any Parent a child had before is overwritten, so a child passed to a second page
            // ends up pointing at that page.
            this.Children.ToList().ForEach(child => child.Parent = this);
        }

        public string Content { get; private set; }

        public string CommandName { get; }

        public Tags Tags { get; }

        public INavigatable Parent { get; set; }

        public Uri ContentUri { get; private set; }

        public IEnumerable<INavigatable> Children { get; private set; }

        public HelpTopicId HelpTopicId { get; private set; }

        /// <summary>
        /// Lazy depth-first pre-order walk: a page with children A (which has child A1) and B
        /// yields the page, A, A1, B.
        /// </summary>
        public IEnumerable<INavigatable> SelfAndDescendants
        {
            get
            {
                yield return this;

                foreach (var child in this.Children.SelectMany(child => child.SelfAndDescendants))
                {
                    yield return child;
                }
            }
        }
    }
}
