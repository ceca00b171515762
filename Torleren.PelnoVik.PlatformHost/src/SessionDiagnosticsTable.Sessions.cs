using System.Collections.Generic;
using System.Linq;
using Torleren.PelnoVik.PlatformTran;
using Torleren.Platform.Tasks;
using Torleren.Platform.Transport;

/// <summary>The half of the table that the decompiled file lacks: its creation and its source of records.</summary>
internal partial class SessionDiagnosticsTable
{
    private readonly SessionDiagnostics _diagTable;

    /// <param name="taskQueue">The queue the records are refreshed on.</param>
    /// <param name="hTblSession">The native table that shows them.</param>
    public SessionDiagnosticsTable(ITaskQueue taskQueue, short hTblSession)
    {
        _taskQueue = taskQueue;
        _hTblSession = hTblSession;
        _records = new List<SessionDiagnosticRecord>();
        _diagTable = new SessionDiagnostics(taskQueue);
    }

    /// <summary>Takes the records of the sessions of every platform transport manager.</summary>
    private class SessionDiagnostics
    {
        private readonly ITaskQueue _taskQueue;

        public SessionDiagnostics(ITaskQueue taskQueue)
        {
            _taskQueue = taskQueue;
        }

        public Task<IList<SessionDiagnosticRecord>> Refresh()
        {
            return new Task<IList<SessionDiagnosticRecord>>(_taskQueue, t =>
                t.Prop1 = PlatformTranManager.All
                    .SelectMany(m => m.Sessions)
                    .Select(p => new SessionDiagnosticRecord(p.Session))
                    .ToList());
        }
    }
}
