namespace Torleren.PelnoVik.RuntimeConfiguration
{
    /// <summary>
    /// The security mode the runtime is configured for, from [Security] Mode of the product ini
    /// (0 insecure, 1 migration, 2 encrypted; 0 when not set).
    /// </summary>
    public static class RuntimeConfigurationWrapper
    {
        public static bool IsValidSecurityConfiguration()
        {
            long mode = TorlerenParameterWrapper.GetEnvLong("Security", "Mode", 0);
            return mode >= 0 && mode <= 2;
        }

        public static int GetConfiguredSecurityMode()
        {
            return (int)TorlerenParameterWrapper.GetEnvLong("Security", "Mode", 0);
        }
    }
}
