#region Using
using System;
#endregion

namespace JaldeMex.Asb.Deployment.Configurator.ServerConfig
{
    /// <summary>
    /// Represents the viewmodel for the deployment server
    /// </summary>
    public sealed class DeploymentServerViewModel : IEquatable<DeploymentServerViewModel>
    {
        /// <summary>
        /// Gets or sets a value indicating whether this instance is active.
        /// </summary>
        /// <value>
        /// <c>true</c> if this instance is active; otherwise, <c>false</c>.
        /// </value>
        [System.Diagnostics.CodeAnalysis.SuppressMessage(
            "Microsoft.Performance",
            "CA1811:AvoidUncalledPrivateCode",
            Justification = "Used by reflection")]
        public bool IsActive { get; set; }

        /// <summary>
        /// Gets or sets the address.
        /// </summary>
        /// <value>
        /// The address.
        /// </value>
        public string Address { get; set; }

        /// <summary>
        /// Gets or sets the port.
        /// </summary>
        /// <value>
        /// The port.
        /// </value>
        public int Port { get; set; }

        /// <summary>
        /// Gets or sets the description.
        /// </summary>
        /// <value>
        /// The description.
        /// </value>
        [System.Diagnostics.CodeAnalysis.SuppressMessage(
            "Microsoft.Performance",
            "CA1811:AvoidUncalledPrivateCode",
            Justification = "Used by reflection")]
        public string Description { get; set; }

        /// <summary>
        /// Gets or sets the thumbprint.
        /// </summary>
        /// <value>
        /// The thumbprint.
        /// </value>
        public string Thumbprint { get; set; }

        /// <summary>
        /// Indicates whether the current object is equal to another object of the same type.
        /// </summary>
        /// <param name="other">An object to compare with this object.</param>
        /// <returns>
        /// true if the current object is equal to the <paramref name="other" /> parameter; otherwise, false.
        /// </returns>
        public bool Equals(DeploymentServerViewModel other)
        {
            // A null argument is never equal; checking first keeps the member reads below from
            // throwing.
            if (other == null)
            {
                return false;
            }

            // Identity is address, port and thumbprint only, compared with ordinal string
            // equality, so entries differing just in description or active flag count as the same
            // server. Null strings match only null, and case differences make entries unequal, so
            // "Host" and "host" on the same port and thumbprint are two servers.
            return this.Address == other.Address && this.Port == other.Port && this.Thumbprint == other.Thumbprint;
        }
    }
}
