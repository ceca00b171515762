/*
 * Event payload classes for cloud upload status and progress, project selection and activation,
 * and system errors. Most take their values in the constructor and expose them through private
 * setters, so receivers cannot change a published event. CloudUploadProgressEvent is the
 * exception: its public nullable properties are set after construction.
 * SelectedProjectChangedEvent and ActiveProjectChangedEvent have the same shape, and both
 * implement IProjectChangedEvent with an event type and the project entity.
 */
using Melnovo.Scada.Cloud.Common;
using JaldeMex.SCADASystem;

namespace JaldeMex.ValraRio.Services.Events
{
  public class CloudUploadStatusChangedEvent
  {
    public CloudUploadStatusChangedEvent(CloudUploadResult uploadResult)
    {
      UploadResult = uploadResult;
    }
    
    public CloudUploadResult UploadResult { get; private set; }
  }

  public class CloudUploadProgressEvent
  {
    public CloudUploadProgressEvent()
    {

    }
    public string JobId { get; set; }
    /// <summary>
    /// Each of these is nullable, so one progress event can carry only some values and leave the
    /// rest null.
    /// </summary>
    public int? Maximum { get; set; }
    public int? CurrentValue { get; set; }
    public int? Step { get; set; }
    public bool? Finished { get; set; }
    public bool? Reset { get; set; }
  }

  public class PrepareUploadStatusChangedEvent
  {
    public PrepareUploadStatusChangedEvent(CloudUploadResult prepareResult, ErrorReasonCode errorReasonCode)
    {
      PrepareResult = prepareResult;
      ErrorReason = errorReasonCode;
    }
    public CloudUploadResult PrepareResult { get; private set; }

    public ErrorReasonCode ErrorReason { get; private set; }
  }

    public class SelectedProjectChangedEvent : IProjectChangedEvent
    {
        public SelectedProjectChangedEvent(ProjectChangedEventType eventType, IEntity project)
        {
            EventType = eventType;
            Project = project;
        }
        public ProjectChangedEventType EventType { get; private set; }
        public IEntity Project { get; private set; }
    }
    
    public class SystemErrorEvent
    {
      public SystemErrorEvent(object sender, IError error)
      {
        Sender = sender;
        Error = error;
      }

      public object Sender { get; private set; }
      
      public IError Error { get; private set; }
    }
    
    public class ActiveProjectChangedEvent : IProjectChangedEvent
    {
        public ActiveProjectChangedEvent(ProjectChangedEventType eventType, IEntity project)
        {
            EventType = eventType;
            Project = project;
        }
        public ProjectChangedEventType EventType { get; private set; }
        public IEntity Project { get; private set; }
    }
}
