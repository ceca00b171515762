namespace IXRORIO.Client.DataStore.Properties
{
    using System.Globalization;
    using System.Resources;

    /// <summary>
    /// Strongly typed access to Resources.resx.
    /// </summary>
    internal static class Resources
    {
        private static ResourceManager resourceManager;

        internal static ResourceManager ResourceManager =>
            resourceManager ?? (resourceManager = new ResourceManager("IXRORIO.Client.DataStore.Properties.Resources", typeof(Resources).Assembly));

        internal static CultureInfo Culture { get; set; }

        internal static string ResponseUnexpectedMessageTypeReceived => ResourceManager.GetString("ResponseUnexpectedMessageTypeReceived", Culture);
    }
}
