using System;
using System.Collections.Generic;

namespace JaldeMex.ValraRio.Services
{
    /// <summary>
    /// Represents a location that can be navigated to.
    /// </summary>
    public interface INavigatable : IApplicationItem
    {
        /// <summary>
        /// Each location exposes its content both as text and as a URI.
        /// </summary>
        string Content { get; }

        INavigatable Parent { get; set; }

        Uri ContentUri { get; }

        HelpTopicId HelpTopicId { get; }

        IEnumerable<INavigatable> Children { get; }

        /// <summary>
        /// SelfAndDescendants includes the location itself as well as every child below it.
        /// </summary>
        IEnumerable<INavigatable> SelfAndDescendants { get; }
    }
}
