using JaldeMex.Common.ThrowHelper;
using System.ComponentModel;
using System.Reflection;

namespace JaldeMex.ValraRio.Controls
{
    /// <summary>
    /// Describes a metadata property info.
    /// </summary>
    internal class MetadataPropertyInfo : IMetadataPropertyInfo
    {
        private readonly PropertyInfo propertyInfo;
        private readonly PropertyDescriptor propertyDescriptor;
        /// <summary>
        /// Records which constructor was used, so GetValue reads through reflection or through the
        /// descriptor accordingly.
        /// </summary>
        private readonly bool isPropertyInfoType;

        /// <summary>
        /// Initializes a new instance of the <see cref="MetadataPropertyInfo"/> class.
        /// </summary>
        /// <param name="propertyInfo">The property info.</param>
        /// <exception cref="System.ArgumentNullException">propertyInfo</exception>
        public MetadataPropertyInfo(PropertyInfo propertyInfo)
        {
            ThrowHelper.ThrowIfArgumentNull(propertyInfo, "propertyInfo");

            this.propertyInfo = propertyInfo;
            isPropertyInfoType = true;
            Name = propertyInfo.Name;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="MetadataPropertyInfo"/> class.
        /// </summary>
        /// <param name="propertyDescriptor">The property descriptor.</param>
        /// <exception cref="System.ArgumentNullException">propertyDescriptor</exception>
        public MetadataPropertyInfo(PropertyDescriptor propertyDescriptor)
        {
            ThrowHelper.ThrowIfArgumentNull(propertyDescriptor, "propertyDescriptor");

            this.propertyDescriptor = propertyDescriptor;
            isPropertyInfoType = false;
            Name = propertyDescriptor.Name;
        }

        /// <summary>
        /// Gets the name of the property.
        /// </summary>
        /// <value>The name of the property.</value>
        public string Name { get; private set; }

        /// <summary>
        /// Gets the value of the property for the specified object.
        /// </summary>
        /// <param name="obj">The object.</param>
        /// <returns>The value of the property.</returns>
        public object GetValue(object obj)
        {
            // A PropertyInfo reads the CLR property directly, skipping any custom type descriptor;
            // a descriptor goes through the component model.
            return isPropertyInfoType ? propertyInfo.GetValue(obj) : propertyDescriptor.GetValue(obj);
        }
    }

}
