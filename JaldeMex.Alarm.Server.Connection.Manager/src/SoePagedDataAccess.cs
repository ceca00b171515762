/*
 * Paged historic SOE data access whose cache is never updated from changes, while rows may be
 * inserted at both front and back.
 */
using Torleren.Platform.Tasks;
using JaldeMex.AlmCommon;

namespace JaldeMex.Alarm.Server.Connection.Manager
{
    internal class SoePagedDataAccess : HistoricPagedDataAccess
    {
        public SoePagedDataAccess(ITaskQueue taskQueue, IServerConnector serverConnector, int handle)
            : base (taskQueue, serverConnector, CacheUpdateMode.Disabled, CacheInsertPositions.Back | CacheInsertPositions.Front, handle)
        {

        }
    }
}
