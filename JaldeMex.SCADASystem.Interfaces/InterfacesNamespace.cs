namespace JaldeMex.SCADASystem.Interfaces
{
    /// <summary>
    /// The JaldeMex.SCADASystem.Interfaces namespace, imported by the graphics editor's tag provider.
    /// </summary>
    internal static class InterfacesNamespace
    {
    }
}
