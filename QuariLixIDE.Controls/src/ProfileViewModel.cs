namespace JaldeMex.ValraRio.Controls
{
    using System;
    using GalaSoft.MvvmLight;

    /// <summary>
    /// Deployment profile view model
    /// </summary>
    public class ProfileViewModel : ViewModelBase, IDisposable
    {
        private string profileName;
        private string packageId;
        private string packageInstanceId;

        /// <summary>
        /// Gets or sets profile name
        /// </summary>
        public string ProfileName
        {
            get
            {
                return this.profileName;
            }

            set
            {
                this.Set(() => this.ProfileName, ref this.profileName, value);
            }
        }

        /// <summary>
        /// Gets profile display name
        /// </summary>
        public string DisplayName
        {
            get
            {
                // Both null and empty names fall back to the localized placeholder. DisplayName
                // raises no notification of its own when ProfileName changes.
                return string.IsNullOrEmpty(this.profileName)
                ? Resources.ResourceManager.GetString(nameof(Resources.DeploymentNoProfileName))
                : this.profileName;
            }
        }

        /// <summary>
        /// Gets or sets package group id which equals to the value of EntityName property of package group entity
        /// </summary>
        public string PackageId
        {
            get
            {
                return this.packageId;
            }

            set
            {
                this.Set(() => this.PackageId, ref this.packageId, value);
            }
        }

        /// <summary>
        /// Gets or sets the package group version entity id, which is the global unique identifier of the package group version entity
        /// </summary>
        public string PackageInstanceId
        {
            get
            {
                return this.packageInstanceId;
            }

            set
            {
                this.Set(() => this.PackageInstanceId, ref this.packageInstanceId, value);
            }
        }

        /// <summary>
        /// Clean up resource
        /// </summary>
        public void Dispose()
        {
            this.Cleanup();
        }
    }
}
