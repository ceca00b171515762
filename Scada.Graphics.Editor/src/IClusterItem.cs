/*
 * Lets an item report its cluster as a read-only string.
 */
namespace JaldeMex.Graphics.Editor
{
    internal interface IClusterItem
    {
        string Cluster { get; }
    }
}
