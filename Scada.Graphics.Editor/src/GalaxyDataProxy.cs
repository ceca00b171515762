/*
 * Hands galaxy data to the graphic library: it gets the repository's IGalaxyConfiguration service
 * once, when built, and passes each GetGalaxyData request on to it unchanged.
 */
using ArchestrA.Configuration;
using ArchestrA.Visualization.GraphicLibraryInternal;
using JaldeMex.Graphics.Common;

namespace JaldeMex.Graphics.Editor
{
    internal sealed class GalaxyDataProxy : IaaGalaxyData
    {
        private readonly IGalaxyConfiguration galaxyConfiguration;

        public GalaxyDataProxy(IGalaxyRepository repository)
        {
            galaxyConfiguration = (IGalaxyConfiguration)repository.GetService(typeof(IGalaxyConfiguration));
        }

        public byte[] GetGalaxyData(string Datatype)
        {
            return galaxyConfiguration.GetGalaxyData(Datatype);
        }
    }
}
