/*
 * Exposes the internal QueryManager's shared slow-query threshold, in milliseconds, to code
 * outside this assembly.
 */
namespace JaldeMex.Alarm.Server.Connection.Manager
{
    public class QueryManagerHelper
    {
        public static void InitialiseMaxQueryExecuteTime(long maxQueryExecuteTime)
        {
            QueryManager.InitialiseMaxQueryExecuteTime(maxQueryExecuteTime);
        }
    }
}
