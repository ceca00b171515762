/*
 * Presents a computer node to property grids. Besides Name, Comment and DnsName, it exposes each
 * of the first twenty network addresses as an extra property. It does this by implementing
 * ICustomTypeDescriptor and answering GetProperties with a collection built once in the
 * constructor. Equality extends the base rule with DnsName and the stored addresses.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Media;
using JaldeMex.ValraRio.Asb.Web.CommonV1;
using JaldeMex.ValraRio.Services;
using ScConfigEntity = JaldeMex.ConfigBrowseProvider.Entities.ComputerEntity;
using TypeDescriptor = System.ComponentModel.TypeDescriptor;

namespace JaldeMex.ValraRio.Controls
{
    public class ComputerEntity : BaseEntity, ICustomTypeDescriptor
    {
        private readonly PropertyDescriptorCollection propertyDescriptors;
        private readonly List<NetworkAddressEntity> networkAddresses;

        // We cannot know the max count of adapters on a computer.
        // So we will only display upto 20 entities as sub menu.
        private const int MaxNetworkAdapterCountForSubMenu = 20;
        /// <summary>
        /// Running number handed to each address descriptor, so twenty addresses get 800 through
        /// 819.
        /// </summary>
        private int networkPropertyorder = 800;

        public ComputerEntity(Node node, IEnumerable<Node> networkAddressNodes)
        {
            Name = node.Name;
            var entity = node.GetEntity<ScConfigEntity>();
            Comment = entity.Comment;
            DnsName = entity.DnsName;
            this.networkAddresses = new List<NetworkAddressEntity>();

            // Reading properties from the type rather than the instance stops TypeDescriptor from
            // calling back into this object's GetProperties before the collection exists. Copying
            // into a new collection gives one that accepts Add.
            var defaultProperties = TypeDescriptor.GetProperties(this.GetType());
            this.propertyDescriptors = new PropertyDescriptorCollection(defaultProperties.Cast<PropertyDescriptor>().ToArray());
            // Addresses beyond the twentieth are neither stored nor shown, so they also play no
            // part in Equals.
            foreach (NetworkAddressEntity networkAddress in networkAddressNodes.Select(n => new NetworkAddressEntity(n)).Take(MaxNetworkAdapterCountForSubMenu))
            {
                this.networkAddresses.Add(networkAddress);
                // Each descriptor is built from the address name, its address value, the
                // "NetworkAddresses" string and the next order number.
                this.propertyDescriptors.Add(new ComputerEntityPropertyDescriptor(networkAddress.Name,
                    networkAddress.Address, "NetworkAddresses", this.networkPropertyorder++));
            }
        }

        /// <summary>
        /// Sets only the name: Comment reads as empty, DnsName stays null and the address list is
        /// empty.
        /// </summary>
        public ComputerEntity(string name)
        {
            Name = name;
            this.networkAddresses = new List<NetworkAddressEntity>();
        }

        public override Visual Icon
        {
            get { return IconProvider.Instance.GetIconVector("aaIconWorkstation"); }
        }

        [Browsable(true)]
        [PropertyMetadata("General", 700)]
        public string DnsName
        {
            get;
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(this, obj))
            {
                return true;
            }

            var that = obj as ComputerEntity;
            if (that == null)
            {
                return false;
            }

            // base.Equals adds the exact-type check and the case-insensitive Name and Comment
            // comparison.
            if (!base.Equals(obj))
            {
                return false;
            }

            if (string.Compare(this.DnsName, that.DnsName, StringComparison.OrdinalIgnoreCase) != 0)
            {
                return false;
            }

            // Order matters: the same addresses in a different order make the computers unequal,
            // and elements compare with NetworkAddressEntity's Equals.
            if (!this.networkAddresses.SequenceEqual(that.networkAddresses))
            {
                return false;
            }

            return true;
        }

        public override int GetHashCode()
        {
            // DnsName can be null and StringComparer.GetHashCode throws on null, hence the
            // fallback. Addresses are left out, which still keeps equal objects hashing equal.
            return this.GetType().GetHashCode() + StringComparer.OrdinalIgnoreCase.GetHashCode(this.Name) + StringComparer.OrdinalIgnoreCase.GetHashCode(this.Comment) + StringComparer.OrdinalIgnoreCase.GetHashCode(this.DnsName ?? string.Empty);
        }

        PropertyDescriptorCollection ICustomTypeDescriptor.GetProperties()
        {
             return this.propertyDescriptors;
        }

        /// <summary>
        /// The attribute filter is ignored; both overloads return the same prebuilt collection.
        /// </summary>
        PropertyDescriptorCollection ICustomTypeDescriptor.GetProperties(Attribute[] attributes)
        {
            return this.propertyDescriptors;
        }

        object ICustomTypeDescriptor.GetPropertyOwner(PropertyDescriptor pd)
        {
            return this;
        }

        AttributeCollection ICustomTypeDescriptor.GetAttributes()
        {
            throw new NotImplementedException();
        }

        string ICustomTypeDescriptor.GetClassName()
        {
            throw new NotImplementedException();
        }

        string ICustomTypeDescriptor.GetComponentName()
        {
            throw new NotImplementedException();
        }

        TypeConverter ICustomTypeDescriptor.GetConverter()
        {
            throw new NotImplementedException();
        }

        EventDescriptor ICustomTypeDescriptor.GetDefaultEvent()
        {
            throw new NotImplementedException();
        }

        PropertyDescriptor ICustomTypeDescriptor.GetDefaultProperty()
        {
            throw new NotImplementedException();
        }

        object ICustomTypeDescriptor.GetEditor(Type editorBaseType)
        {
            throw new NotImplementedException();
        }

        EventDescriptorCollection ICustomTypeDescriptor.GetEvents()
        {
            throw new NotImplementedException();
        }

        EventDescriptorCollection ICustomTypeDescriptor.GetEvents(Attribute[] attributes)
        {
            throw new NotImplementedException();
        }
    }
}
