using JaldeMex.Common.MELTALIXSystem;

namespace JaldeMex.SCADASystem
{
    /// <summary>Which edition of the product is installed.</summary>
    public static class PowerScadaUtilities
    {
        public static bool IsPowerScadaInstalled() => PowerScadaRegistry.PowerScadaInstalled;
    }
}
