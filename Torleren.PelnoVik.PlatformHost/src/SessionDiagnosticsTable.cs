/*
 * Keeps the latest session diagnostic records. Refresh queues a refresh task from _diagTable and
 * registers UpdateRecords on its completion, which replaces the cached list with the task's
 * result. GetRecords hands back whatever list was last stored, and Dispose destroys the native
 * table handle.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Torleren.Platform.Tasks;

/// <summary>
/// Holds the diagnostic records of the sessions.
/// </summary>
internal partial class SessionDiagnosticsTable : IDisposable
{
    private ITaskQueue _taskQueue;
    IList<Torleren.Platform.Transport.SessionDiagnosticRecord> _records;
    private short _hTblSession;

    public IList<Torleren.Platform.Transport.SessionDiagnosticRecord> GetRecords()
    {
        return _records;
    }

    public void Refresh([MarshalAs(UnmanagedType.U1)]bool block)
    {
        var refreshTask = _diagTable.Refresh();
        // The completion handler is registered before the task is queued, so the task cannot
        // finish without it being observed.
        refreshTask.Completed.Register(_taskQueue, UpdateRecords, true);

        if (block)
        {
            // With block set, the caller waits for the refresh to run; otherwise GetRecords may
            // still return the previous list.
            _taskQueue.EnqueueAndWait(refreshTask);
        }
        else
        {
            _taskQueue.Enqueue(refreshTask);
        }

        GC.KeepAlive(this);
    }

    private void UpdateRecords(ITask task)
    {
        var t = (ITask<IList<Torleren.Platform.Transport.SessionDiagnosticRecord>>)task;
        _records = t.Prop1;

        GC.KeepAlive(this);
    }

    /// <summary> Cleanup of unmanaged resources. </summary>
    /// <param name="disposing">Indicate to release all resources (managed, unmanaged).</param>
    protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
    {
        if (disposing)
        {
            Module1.TblDestroy(_hTblSession);
            GC.KeepAlive(this);
        }
    }

    /// <summary>
    /// Disposes the table.
    /// </summary>
    public void Dispose()
    {
        Dispose(true);

        GC.SuppressFinalize(this);
        GC.KeepAlive(this);
    }
}
