/*
 * Pairs a kind of change with the project IEntity it concerns.
 */
using JaldeMex.SCADASystem;

namespace JaldeMex.ValraRio.Services.Events
{
    public interface IProjectChangedEvent
    {
        ProjectChangedEventType EventType { get; }
        IEntity Project { get; }
    }

    public enum ProjectChangedEventType
    {
        /// <summary>
        /// This member is value 0, so a default-initialised field reads NewProject.
        /// </summary>
        NewProject,
        FieldsModified,
        ProjectChanged,
        Edit,
        Unloaded,
        ProjectDeselected,
    }
}
