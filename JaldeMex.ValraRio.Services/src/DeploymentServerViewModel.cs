/*
 * Holds the editable settings of one deployment server as a bindable view model, raising change
 * notifications through the base class's Set helper. Address and Port check input before storing
 * it. A bad value sends a notification message over the default messenger and is replaced by
 * localhost or the default port, so these fields never hold a blank or unrecognised host or a
 * non-positive port. Equality compares only address and port, so entries that differ in
 * description or activity count as the same server.
 */
using System;
using System.ComponentModel;
using GalaSoft.MvvmLight;
using JaldeMex.ValraRio.Asb;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;

namespace JaldeMex.ValraRio.Services
{
    public class DeploymentServerViewModel : ViewModelBase, IEquatable<DeploymentServerViewModel>
    {
        bool isActive;

        string address;
        int port;
        string description;

        string versionsRetained;
        string bandwidthThrottle;

        public DeploymentServerViewModel()
        {
            Address = "localhost";
            Port = DeploymentViewConstants.DefaultServerPort;
        }

        public bool IsActive
        {
            get { return this.isActive; }
            set { Set(() => IsActive, ref isActive, value); }
        }

        [PropertyMetadataAttribute("General", 1)]
        public string Address
        {
            get
            {
                return this.address;
            }

            set
            {
                if (string.IsNullOrWhiteSpace(value) || Uri.CheckHostName(value) == UriHostNameType.Unknown)
                {
                    Messenger.Default.Send(new NotificationMessage(this, "InvalidServerAddressNotification"));
                    value = "localhost";
                }

                Set(() => Address, ref address, value);
            }
        }

        public bool IsAddressReadOnly => true;

        [PropertyMetadataAttribute("General", 2)]
        public int Port
        {
            get
            {
                return this.port;
            }

            set
            {
                // Only zero and negative values are rejected; no upper bound is checked, so 70000
                // is stored as given.
                if(value <= 0)
                {
                    Messenger.Default.Send(new NotificationMessage(this, "InvalidServerPortNotification"));
                    value = DeploymentViewConstants.DefaultServerPort;
                }

                Set(() => Port, ref port, value);
            }
        }

        public bool IsPortReadOnly => true;

        [PropertyMetadataAttribute("General", 3)]
        public string Description
        {
            get
            {
                return this.description;
            }

            set
            {
                Set(() => Description, ref description, value);
            }
        }

        public string VersionsRetained
        {
            get
            {
                return this.versionsRetained;
            }

            set
            {
                Set(() => VersionsRetained, ref versionsRetained, value);
            }
        }

        public string BandwidthThrottle
        {
            get
            {
                return this.bandwidthThrottle;
            }

            set
            {
                Set(() => BandwidthThrottle, ref bandwidthThrottle, value);
            }
        }

        public bool Equals(DeploymentServerViewModel other)
        {
            if (other is null)
            {
                return false;
            }

            return Address == other.Address && Port == other.Port;
        }
    }
}
