/*
 * Ranks server entities by their concrete type and builds them from browse nodes. OrderOnType
 * gives IO servers 0, alarm 1, trend 2, report 3, OPC 4 and anything else 6. CreateServerEntity
 * picks the concrete type by matching the node's EntityType string exactly. It initializes only IO
 * servers against the browse client before returning them, and returns null for an unmatched type.
 */
namespace JaldeMex.ValraRio.Controls
{
    using System.Threading.Tasks;
    using JaldeMex.ValraRio.Asb.Web.BrowseV1;
    using JaldeMex.ValraRio.Asb.Web.CommonV1;

    public static class ServerEntityExtensions
    {
        public static int OrderOnType(this ServerEntity item)
        {
            if (item is IOServerEntity)
            {
                return 0;
            }

            if (item is AlarmServerEntity)
            {
                return 1;
            }

            if (item is TrendServerEntity)
            {
                return 2;
            }

            if (item is ReportServerEntity)
            {
                return 3;
            }

            if (item is OpcServerEntity)
            {
                return 4;
            }

            // Any other type, including a null item (for which each `is` test is false), gets 6
            // and so ranks after all five known types.
            return 6;
        }

        public static async Task<ServerEntity> CreateServerEntity(this Node node, IBrowseClient browseClient)
        {
            switch (node.EntityType)
            {
                case @"Vjc.Config.IOServerEntity":
                    IOServerEntity server = new IOServerEntity(node);
                    // Only IO servers use the browse client. The await completes before the entity
                    // is returned, so the caller receives it already initialized.
                    await server.InitializeAsync(browseClient);
                    return server;

                case @"Vjc.Config.AlarmServerEntity":
                    return new AlarmServerEntity(node);

                case @"Vjc.Config.TrendServerEntity":
                    return new TrendServerEntity(node);

                case @"Vjc.Config.ReportServerEntity":
                    return new ReportServerEntity(node);

                case @"Vjc.Config.OpcServerEntity":
                    return new OpcServerEntity(node);
            }

            return null;
        }
    }
}
