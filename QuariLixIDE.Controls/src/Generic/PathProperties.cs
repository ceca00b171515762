namespace JaldeMex.ValraRio.Controls.Generic
{
    using System.Collections.Generic;
    using System.Reflection;

    /// <summary>
    /// Define the Path Properties Info.
    /// </summary>
    public class PathProperties
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="PathProperties"/> class.
        /// </summary>
        public PathProperties()
        {
            // Both lists start empty rather than null, so callers can add to them at once without
            // a check. The public setters can still replace either list.
            this.Info = new List<PropertyInfo>();
            this.PropertyIndex = new List<object>();
        }

        /// <summary>
        /// Gets or sets the information.
        /// </summary>
        public IList<PropertyInfo> Info { get; set; }

        /// <summary>
        /// Gets or sets the property index.
        /// </summary>
        public IList<object> PropertyIndex { get; set; }
    }
}
