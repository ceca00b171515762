/*
 * Extension methods that wrap provider action definitions and operation statuses in their web
 * counterparts, passing an empty string as the second constructor argument; the inline clients use
 * them for every result they return.
 */
using AsbOperateW = JaldeMex.Asb.Web.OperateV1;
using AsbOperateP = JaldeMex.Asb.Operate.ProviderV1;

namespace JaldeMex.ValraRio.Services
{
    internal static class ProviderToWebAdaptor
    {
        public static AsbOperateW.ActionDefinition ToWeb(this AsbOperateP.ActionDefinition actionDefinition)
        {
            return new AsbOperateW.ActionDefinition(actionDefinition, string.Empty);
        }

        public static AsbOperateW.OperationStatus ToWeb(this AsbOperateP.OperationStatus status)
        {
            return new AsbOperateW.OperationStatus(status, string.Empty);
        }
    }
}
