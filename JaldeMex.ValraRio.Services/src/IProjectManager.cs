/*
 * Keeps an active project separate from a selected project, each with its own async getter and
 * setter. The setters return an OperationStatus together with the resulting project IEntity.
 * Recipients register callbacks for ActiveProjectChangedEvent or SelectedProjectChangedEvent, and
 * Unregister takes the same recipient and action pair.
 */
using JaldeMex.Asb.Web.OperateV1;
using JaldeMex.ValraRio.Services.Events;
using JaldeMex.SCADASystem;
using System;
using System.Threading.Tasks;

namespace JaldeMex.ValraRio.Services
{
    public interface IProjectManager : IDisposable
    {
        Task<IEntity> GetActiveProjectAsync();
        Task<IEntity> GetSelectedProjectAsync();
        Task<Tuple<OperationStatus, IEntity>> SetActiveProjectAsync(string projectName);
        Task<Tuple<OperationStatus, IEntity>> SetSelectedProjectAsync(string projectName);
        Task<IEntity> GetProjectAsync(string projectName);

        void Register(object recipient, Action<ActiveProjectChangedEvent> callBackAction);
        void Register(object recipient, Action<SelectedProjectChangedEvent> callBackAction);
        void Unregister(object recipient, Action<ActiveProjectChangedEvent> callBackAction);
        void Unregister(object recipient, Action<SelectedProjectChangedEvent> callBackAction);
    }
}
