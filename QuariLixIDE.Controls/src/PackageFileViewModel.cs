/*
 * Holds the information for one package file as bindable properties, each raising a change
 * notification through MvvmLight's Set. A copy constructor duplicates all eight values from
 * another instance. Dispose only runs MvvmLight's Cleanup.
 */
using System;
using GalaSoft.MvvmLight;

namespace JaldeMex.ValraRio.Controls
{
    /// <summary>
    /// PackageFileViewModel only contains package file info which will sned to cloud
    /// </summary>
    public class PackageFileViewModel : ViewModelBase, IDisposable
    {
        public PackageFileViewModel()
        {

        }

        /// <summary>
        /// PackageFileViewModel depends on source
        /// </summary>
        public PackageFileViewModel(PackageFileViewModel source)
        {
            // Copies every property from source, which must not be null. The copy goes through the
            // setters, so each assignment may raise a change notification on the new instance.
            this.PackageFileId = source.PackageFileId;
            this.PackageId = source.PackageId;
            this.Version = source.Version;
            this.PackageType = source.PackageType;
            this.Created = source.Created;
            this.CreatedIn = source.CreatedIn;
            this.Tags = source.Tags;
            this.Compatible = source.Compatible;
        }
        //info for packagefile which will send to cloud
        private string packageFileId;
        public string PackageFileId { get => packageFileId; set => Set(() => PackageFileId, ref packageFileId, value); }
        private string packageId;
        public string PackageId { get => packageId; set => Set(() => PackageId, ref packageId, value); }
        private string version;
        public string Version { get => version; set => Set(() => Version, ref version, value); }
        private string packageType;
        public string PackageType { get => packageType; set => Set(() => PackageType, ref packageType, value); }
        private DateTimeOffset created;
        public DateTimeOffset Created { get => created; set => Set(() => Created, ref created, value); }
        private string createdIn;
        public string CreatedIn { get => createdIn; set => Set(() => CreatedIn, ref createdIn, value); }
        private string tags;
        public string Tags { get => tags; set => Set(() => Tags, ref tags, value); }
        // if the package is compatiable to be deployed
        private bool compatible = true;
        /// <summary>
        /// Compatible starts as true, so a package counts as compatible until something sets it to
        /// false.
        /// </summary>
        public bool Compatible { get => compatible; set => Set(() => Compatible, ref compatible, value); }

        public void Dispose()
        {
            // Disposing is the same as calling ViewModelBase.Cleanup, so callers can use either.
            Cleanup();
        }
    }
}
