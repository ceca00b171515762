/*
 * Backs a modal dialog that collects a description and a version for a new package and passes them
 * to the parent deployment view model for upload. The constructor fills in the project name and a
 * read-only version proposed by the parent. The OK button stays enabled only while the trimmed
 * version parses. On OK the trimmed version is written back, then the upload runs inside the base
 * class's busy handling, and the boolean that handling returns is OkAction's result.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using JaldeMex.Common.DialogService;
using JaldeMex.Common.ThrowHelper;
using JaldeMex.ValraRio.Services;
using JaldeMex.ConfigBrowseProvider.Utilities;

namespace JaldeMex.ValraRio.Controls {
    /// \class   AddPackageViewModel
    /// \brief   The interaction logic for AddPackageView.xaml.
    internal sealed class AddPackageViewModel : BusyModalDialogBase
    {
        private readonly DeploymentBuildViewModel parent;
        private string description;
        private string version;
        private bool versionIsReadOnly;

        /// \brief   Initializes a new instance of the AddPackageViewModel class.
        internal AddPackageViewModel(DeploymentBuildViewModel parent) : base(true)
        {
            ThrowHelper.ThrowIfArgumentNull(parent, "parent");
            this.parent = parent;
            this.ActiveProjectName = parent.ActiveProjectName;
            // The parent computes the proposed version from the project name copied on the line
            // above, so that copy has to happen first.
            this.Version = parent.GetNewPackageVersion(this.ActiveProjectName).ToString();
            this.VersionIsReadOnly = true;
            this.Date = DateTime.Now.ToLongDateString();
            this.AutoCloseDialog = true;
        }

        #region Properties
        public override string Title => Resources.Deployment_Version_AddVersion_Label;

        public string ActiveProjectName { get; set; }

        public string Date { get; set; }

        public bool VersionIsReadOnly {
            get {
                return this.versionIsReadOnly;
            }
            set {
                this.versionIsReadOnly = value;
                this.RaisePropertyChanged("VersionIsReadOnly");
            }
        }

        public string Description {
            get {
                return this.description;
            }
            set {
                this.description = value;
                this.RaisePropertyChanged("Description");
            }
        }

        public string Version {
            get {
                return this.version;
            }
            set {
                this.version = value;
                this.RaisePropertyChanged("Version");
                // IsVersionValid is also raised because it is derived from Version, and the OK
                // button reads its enabled state from that property.
                this.RaisePropertyChanged("IsVersionValid");
            }
        }

        /// <summary>
        /// A new button array is built on each read; OK runs OkAction and is bound to
        /// IsVersionValid, while Cancel has no action.
        /// </summary>
        public override IEnumerable<DialogResponseButton> ResponseButtons => new[] {
                new DialogResponseButton ("OkButton", OkAction)
                {
                    IsEnabledProperty = "IsVersionValid"
                },
                new DialogResponseButton ("CancelButton")
            };

        public override IEnumerable<DialogResponseButton> NotificationResponseButtons => new[]
        {
           new DialogResponseButton("CloseButton")
        };

        public bool IsVersionValid {
            get {
                bool versionIsValid = false;
                try {
                    // Valid means only that parsing the trimmed text throws nothing; a null
                    // Version also lands in the catch and counts as invalid.
                    this.CorrectedVersion.ParseVersion();
                    versionIsValid = true;
                }
                catch {
                    // nothing to do this version cant be parsed.
                }

                return versionIsValid;
            }
        }

        public string CorrectedVersion {
            get {
                // Strips surrounding white space and then trailing dots, so " 2.1.0. " becomes
                // "2.1.0".
                return this.Version.Trim().TrimEnd('.');
            }
        }
        #endregion

        #region Private methods

        private async Task<bool> OkAction()
        {
            // Writing the trimmed value back raises the change notifications, so the dialog shows
            // the exact text that is uploaded.
            this.Version = this.CorrectedVersion;
            bool ok = await DoWorkAsync(Services.Resources.UploadDialog_BusyMessage, string.Empty, async () =>
            {
                // The version is parsed again and re-formatted, so the parent receives the parsed
                // form of the text rather than what was typed.
                IDialogTaskResult deploySystemTaskResult = await this.parent.PrepareAndUploadPackageAsync(
                    this.ActiveProjectName,
                    this.Description,
                    this.Version.ParseVersion().ToString());
                return deploySystemTaskResult;
            });

            return ok;

        }

        #endregion Private methods
    }

}
