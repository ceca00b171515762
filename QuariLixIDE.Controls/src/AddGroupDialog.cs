/*
 * Shows a modal dialog that asks for a new group name and adds the group through the parent
 * deployment view model. The name starts with a value suggested by the parent, and the parent also
 * validates it. Each time GroupName is set, IsGroupNameValid is re-raised, and the OK button reads
 * its enabled state from that property. Pressing OK runs the parent's AddGroupAsync inside
 * DoWorkAsync, which shows the busy message while it waits.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using JaldeMex.Common.DialogService;
using JaldeMex.Common.ThrowHelper;

namespace JaldeMex.ValraRio.Controls
{
    public sealed class AddGroupDialog : BusyModalDialogBase
    {
        readonly DeploymentDeployViewModel parent;
        private string groupName;

        public AddGroupDialog(DeploymentDeployViewModel parent)
            : base(true)
        {
            ThrowHelper.ThrowIfArgumentNull(parent, nameof(parent));
            this.parent = parent;
            // Assigned through the property rather than the field, so the initial name also raises
            // the IsGroupNameValid change.
            GroupName = this.parent.GetNewGroupName();
            AutoCloseDialog = true;
        }

        public static string GroupNameLabel => Resources.AddGroupDialog_Text;

        public override string Title
        {
            get { return Resources.AddGroupDialog_Title; }
        }

        public string GroupName
        {
            get
            {
                return groupName;
            }

            set
            {
                groupName = value;
                // Only IsGroupNameValid is raised here, not GroupName, so the OK button's enabled
                // state is re-checked on every edit.
                RaisePropertyChanged(nameof(IsGroupNameValid));
            }
        }

        /// <summary>
        /// Not cached: the parent re-validates the current name on every read.
        /// </summary>
        public bool IsGroupNameValid => parent.ValidateGroupName(GroupName);

        public override IEnumerable<DialogResponseButton> ResponseButtons
        {
            get
            {
                return new[]
                {
                    new DialogResponseButton("OkButton", OkAction)
                    {
                        // Links the button's enabled state to IsGroupNameValid by property name,
                        // so an invalid name disables OK.
                        IsEnabledProperty = nameof(IsGroupNameValid)
                    },
                    new DialogResponseButton("CancelButton")
                };
            }
        }
        
        public override IEnumerable<DialogResponseButton> NotificationResponseButtons
        {
            get
            {
                return new List<DialogResponseButton>
                {
                    new DialogResponseButton("CloseButton"),
                };
            }
        }

        /// <summary>
        /// Returns the bool from DoWorkAsync, which wraps the parent's AddGroupAsync result for the
        /// entered name.
        /// </summary>
        private async Task<bool> OkAction() => await DoWorkAsync(Resources.AddGroupDialog_BusyMessage, string.Empty, async () =>
        {
            return await parent.AddGroupAsync(GroupName);
        });
    }
}
