using System;
using GalaSoft.MvvmLight;

namespace JaldeMex.ValraRio.Controls
{
    /// <summary>
    /// This class contains various information about the package.
    /// </summary>
    public abstract class BasePackageViewModel : ViewModelBase, IEquatable<BasePackageViewModel>, IDisposable
    {
        // Private field
        private string packageId;
        private string packageName;
        private string packageType;
        private string description;

        /// <summary>
        /// Provides access to the corresponding package ID.
        /// </summary>
        public string PackageId
        {
            get => this.packageId;
            set => this.Set(() => this.PackageId, ref this.packageId, value);
        }

        /// <summary>
        /// Provides access to the corresponding package name.
        /// </summary>
        public string PackageName
        {
            get => this.packageName;
            set => this.Set(() => this.PackageName, ref this.packageName, value);
        }

        /// <summary>
        /// Provides access to the corresponding package type.
        /// </summary>
        public string PackageType
        {
            get => this.packageType;
            set => this.Set(() => this.PackageType, ref this.packageType, value);
        }

        public string Description
        {
            get => this.description;
            set => this.Set(() => this.Description, ref this.description, value);
        }

        /// <summary>
        /// Dispose only runs the MVVM Light Cleanup, which unregisters this view model from
        /// messaging.
        /// </summary>
        public void Dispose()
        {
            this.Cleanup();
        }

        /// <summary>
        /// Packages are equal when both name and id match; description and type are ignored.
        /// </summary>
        public bool Equals(BasePackageViewModel other)
        {
            // Throws when other is null.
            return (this.PackageName == other.PackageName && this.PackageId == other.PackageId);
        }
    }
}
