/*
 * Describes one read-only string property of a ComputerEntity whose value is stored in the
 * descriptor, not read from a component. The constructor marks the property browsable and tags it
 * with a category and order through PropertyMetadataAttribute, so one descriptor can be built per
 * name and value pair.
 */
namespace JaldeMex.ValraRio.Controls
{
    using System;
    using System.ComponentModel;
    using JaldeMex.ValraRio.Services;

    internal sealed class ComputerEntityPropertyDescriptor : PropertyDescriptor
    {
        private readonly string name;

        private readonly string value;

        public ComputerEntityPropertyDescriptor(string propertyName, string propertyValue, string category, int order)
            : base(propertyName, new Attribute[] { new BrowsableAttribute(true), new PropertyMetadataAttribute(category, order) })
        {
            name = propertyName;
            value = propertyValue;
        }

        public override Type ComponentType => typeof(ComputerEntity);

        public override bool IsReadOnly => true;

        public override Type PropertyType => typeof(string);

        /// <summary>
        /// The component argument is ignored. Every call returns the string fixed at construction,
        /// whatever object is passed in.
        /// </summary>
        public override object GetValue(object component)
        {
            return value;
        }

        public override bool CanResetValue(object component)
        {
            return false;
        }

        /// <summary>
        /// Reset and Set both throw NotSupportedException, in line with IsReadOnly being true and
        /// CanResetValue returning false.
        /// </summary>
        public override void ResetValue(object component)
        {
            throw new NotSupportedException();
        }

        public override void SetValue(object component, object value)
        {
            throw new NotSupportedException();
        }

        public override bool ShouldSerializeValue(object component)
        {
            return false;
        }
    }
}
