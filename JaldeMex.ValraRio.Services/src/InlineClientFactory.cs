/*
 * Creates inline browse and operate clients from two repository connection factories, both of
 * which the constructor requires to be non-null. Each Create call opens a new provider connection
 * and wraps it in a fresh client. The factory keeps no reference to the clients or connections it
 * hands out.
 */
using System;

using JaldeMex.ValraRio.Asb.Web.BrowseV1;
using AsbOperateW = JaldeMex.Asb.Web.OperateV1;
using AsbOperateP = JaldeMex.Asb.Operate.ProviderV1;

namespace JaldeMex.ValraRio.Services
{
    internal class InlineClientFactory
    {
        readonly JaldeMex.Asb.Core.IRepositoryConnectionFactory<JaldeMex.ValraRio.Asb.Browse.ProviderV1.IBrowseProvider> browseProviderFactory;
        readonly JaldeMex.Asb.Core.IRepositoryConnectionFactory<AsbOperateP.IOperateProvider> operateProviderFactory;

        public InlineClientFactory(        JaldeMex.Asb.Core.IRepositoryConnectionFactory<JaldeMex.ValraRio.Asb.Browse.ProviderV1.IBrowseProvider> browse,JaldeMex.Asb.Core.IRepositoryConnectionFactory<AsbOperateP.IOperateProvider> operate)
        {
            if (browse == null)
            {
                throw new ArgumentNullException(nameof(browse));
            }
            if (operate == null)
            {
                throw new ArgumentNullException(nameof(operate));
            }
            browseProviderFactory = browse;
            operateProviderFactory = operate;
        }

        public IBrowseClient CreateBrowseClient()
        {
            // A new connection is opened on every call; clients do not share a provider.
            return new InlineBrowseClient(browseProviderFactory.OpenConnection());
        }

        public AsbOperateW.IOperateClient CreateOperateClient()
        {
            // Same pattern for operate: one fresh connection per client.
            return new InlineOperateClient(operateProviderFactory.OpenConnection());
        }
    }
}
