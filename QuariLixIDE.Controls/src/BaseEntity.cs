/*
 * Gives every entity a Name and Comment that read back as empty strings rather than null, an
 * abstract Icon, and value equality. Two entities are equal when they have the same runtime type
 * and the same name and comment ignoring case. The hash code is built from the same three parts,
 * so hashed collections agree with Equals.
 */
using System.Windows.Media;
using JaldeMex.ValraRio.Services;

namespace JaldeMex.ValraRio.Controls
{
    using System.ComponentModel;

    using ArchestrA.Visualization.Controls;

    /// <summary>
    /// Abstract base class that represents all entities that can be bound
    /// on grid or property grid on the config panel.
    /// </summary>
    public abstract class BaseEntity : ViewModelBase
    {
        private string name;

        private string comment;

        [Browsable(true)]
        [PropertyMetadata("General", 100)]
        public string Name
        {
            get
            {
                // Returning empty for null lets Equals and GetHashCode use Name without null
                // checks; StringComparer.GetHashCode would throw on null.
                return name ?? string.Empty;
            }

            set
            {
                SetProperty(ref name, value, "Name");
            }
        }

        [Browsable(true)]
        [PropertyMetadata("General", 600)]
        public string Comment
        {
            get
            {
                return comment ?? string.Empty;
            }

            set
            {
                SetProperty(ref comment, value, "Comment");
            }
        }

        public abstract Visual Icon
        {
            get;
        }

        public override bool Equals(object obj)
        {
            var isReferenceEqual = ReferenceEquals(this, obj);
            if (isReferenceEqual)
            {
                return true;
            }

            var that = obj as BaseEntity;
            if (that == null)
            {
                return false;
            }

            // Requiring the exact runtime type keeps, say, a cluster and a computer both named
            // PLANT1 from comparing equal.
            if (this.GetType() != that.GetType())
            {
                return false;
            }

            // Ordinal ignore-case: "Pump1" and "PUMP1" match, "Pump1" and "Pump 1" do not.
            if (string.Compare(this.Name, that.Name, System.StringComparison.OrdinalIgnoreCase) != 0 ||
                string.Compare(this.Comment, that.Comment, System.StringComparison.OrdinalIgnoreCase) != 0)
            {
                return false;
            }

            return true;
        }

        public override int GetHashCode()
        {
            // Hashes name and comment ignoring case, consistent with Equals.
            return this.GetType().GetHashCode() +
                System.StringComparer.OrdinalIgnoreCase.GetHashCode(this.Name) +
                System.StringComparer.OrdinalIgnoreCase.GetHashCode(this.Comment);
        }
    }
}
