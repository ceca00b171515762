namespace Torleren.PelnoVik.PlatformHostBase
{
    /// <summary>
    /// The platform host base namespace, imported by the hosts (the runtime manager UI among them).
    /// </summary>
    internal static class PlatformHostBaseNamespace
    {
    }
}
