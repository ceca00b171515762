/*
 * Holds the display data of one built package for binding: its version, creation time and origin,
 * author, tags and an attached project list. Each setter goes through MvvmLight's Set, which
 * stores the value and raises a change notification only when the value differs.
 */
using System;
using GalaSoft.MvvmLight;
namespace JaldeMex.ValraRio.Controls
{
    public class BuildPackageViewModel : BasePackageViewModel
    {
        //info for packagefile which will send to cloud
        private string packageFileId;

        public DeploymentVersionsProjectListViewModel ProjectList { get => projectList; set => Set(() => ProjectList, ref projectList, value); }

        public string PackageFileId { get => packageFileId; set => Set(() => PackageFileId, ref packageFileId, value); }

        /// <summary>
        /// Project is another name for the base class's PackageName. The setter stores the value
        /// there and then raises a change for Project as well, so bindings to either name refresh.
        /// </summary>
        public string Project { get => PackageName; 
            set
            {
                PackageName = value;
                RaisePropertyChanged(() => Project);
            }
        }

        private string version;
        public string Version { get => version; set => Set(() => Version, ref version, value); }

        private DateTimeOffset created;
        public DateTimeOffset Created { get => created; set => Set(() => Created, ref created, value); }

        private string author;
        public string Author { get => author; set => Set(() => Author, ref author, value); }

        private string tags;
        public string Tags { get => tags; set => Set(() => Tags, ref tags, value); }



        private DeploymentVersionsProjectListViewModel projectList;

        private string createdIn;

        public string CreatedIn { get => createdIn; set => Set(() => CreatedIn, ref createdIn, value); }

        /// <summary>
        /// These three flags are plain auto-properties with no change notification. A bound view
        /// therefore does not see values changed after it first reads them.
        /// </summary>
        public bool IsPadding { get; set; } = false;
        public bool IsSelected { get; set; } = false;
        public bool IsLocal { get; set; } = false;
    }
}
