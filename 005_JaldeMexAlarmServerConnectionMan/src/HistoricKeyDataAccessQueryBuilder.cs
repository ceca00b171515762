using Torleren.Platform.Tasks;
using JaldeMex.AlmCommon;
using JaldeMex.Alarm.Server.Model.Interfaces;

namespace JaldeMex.Alarm.Server.Connection.Manager
{
    /// <summary>
    /// Marks historic key query builders under their own interface while adding nothing to the base
    /// builder.
    /// </summary>
    abstract class HistoricKeyDataAccessQueryBuilder : DataAccessQueryBuilder, IHistoricKeyDataAccessQueryBuilder
    {
    }
}
