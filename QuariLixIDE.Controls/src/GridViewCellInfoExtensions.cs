/*
 * Reports whether a grid cell reference names both a row item and a column.
 */
using Telerik.Windows.Controls;

namespace JaldeMex.ValraRio.Controls
{
    public static class GridViewCellInfoExtensions
    {
        public static bool IsValid(this GridViewCellInfo cellInfo)
        {
            return cellInfo.Item != null && cellInfo.Column != null;
        }
    }
}
