/*
 * Holds the warning label and error text for one deployment device, derived from its node status.
 * It also offers a command that broadcasts a request to remove the error for that device id.
 */
namespace JaldeMex.ValraRio.Controls;

using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using JaldeMex.ValraRio.Controls.Deployment;
using JaldeMex.Scada.Deployment.Model;

public class DeployOnlineStatusErrorViewModel : ViewModelBase
{
    private string label;

    private string errorMessage;

    public DeployOnlineStatusErrorViewModel(string deviceid, DeploymentNodeStatus status)
    {
        this.OnRemoveErrorCommand = new RelayCommand(this.RemoveErrorCommand);

        this.DeviceId = deviceid;

        // A new instance has no message yet, so the initial status is always applied here.
        if (string.IsNullOrEmpty(this.ErrorMessage))
        {
            this.Update(status);
        }
    }

    public static string OkLabel => Resources.OK_Label;

    public RelayCommand OnRemoveErrorCommand { get; private set; }

    public string DeviceId { get; private set; }

    public string ErrorMessage
    {
        get => this.errorMessage;
        set => this.Set(() => this.ErrorMessage, ref this.errorMessage, value);
    }

    public string Label
    {
        get => this.label;
        set => this.Set(() => this.Label, ref this.label, value);
    }

    public bool IsErrorPopupOpen { get; set; }

    internal void Update(DeploymentNodeStatus status)
    {
        // The three failure statuses share the Warning label and differ only in their message; any
        // other status shows its own label and leaves ErrorMessage as it was.
        switch (status)
        {
            case DeploymentNodeStatus.PartiallyRunning:
                this.Label = DeploymentNodeStatus.Warning.GetLabelString();
                this.ErrorMessage = Resources.Deployment_OnlineStatus_PartiallyRunning_Label;
                break;
            case DeploymentNodeStatus.Error:
                this.Label = DeploymentNodeStatus.Warning.GetLabelString();
                this.ErrorMessage = Resources.Deployment_OnlineStatus_Error_Label;
                break;
            case DeploymentNodeStatus.NotResponding:
                this.Label = DeploymentNodeStatus.Warning.GetLabelString();
                this.ErrorMessage = Resources.Deployment_OnlineStatus_NotResponding_Label;
                break;
            default:
                this.Label = status.GetLabelString();
                break;
        }
    }

    private void RemoveErrorCommand()
    {
        // Sent through the default messenger with the device id as content and the remove-error
        // notification key, so receivers can tell which device's error to drop.
        Messenger.Default.Send(new NotificationMessage<string>(this.DeviceId, DeploymentNodeItemViewModel.RemoveErrorNotification));
    }
}
