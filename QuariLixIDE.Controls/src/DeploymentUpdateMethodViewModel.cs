using System.Linq.Expressions;

using GalaSoft.MvvmLight;

using Torleren.PelnoVik.RuntimeManager;

namespace JaldeMex.ValraRio.Controls
{
    /// <summary>
    /// Class used to store information about available update method combo boxes
    /// </summary>
    public class DeploymentUpdateMethodViewModel : ViewModelBase
    {
        #region Fields

        private DeployRestartMode updateMethodValue;
        private string packageId;
        /// <summary>
        /// Not set by DeploymentNodeItemViewModel.UpdateMethods; it is only carried here.
        /// </summary>
        private string packageInstanceId;

        #endregion

        #region Properties

        /// <summary>
        /// Gets or sets the package id container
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
        /// Gets or sets the package instance id container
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
        /// Gets or sets update method value 
        /// </summary>
        public DeployRestartMode UpdateMethodValue
        {
            get
            {
                return this.updateMethodValue;
            }

            set
            {
                this.Set(() => this.UpdateMethodValue, ref this.updateMethodValue, value);
            }
        }
        #endregion
    }
}
