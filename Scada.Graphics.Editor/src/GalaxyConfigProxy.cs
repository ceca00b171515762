using ArchestrA.Configuration;
using ArchestrA.Core;
using ArchestrA.Visualization.GraphicLibraryInternal;
using JaldeMex.Graphics.Common;
using System;

namespace JaldeMex.Graphics.Editor
{
    /// <summary>
    /// Gives the graphic library access to the project's shared configuration. Lookups by object id
    /// or name resolve to nothing here.
    /// </summary>
    internal sealed class GalaxyConfigProxy : IaaGalaxyConfiguration
    {
        private readonly IGalaxyRepository repository;
        private readonly IaaVisualElementMonitor monitor;

        public GalaxyConfigProxy(IGalaxyRepository repository, IaaVisualElementMonitor monitor)
        {
            this.repository = repository;
            this.monitor = monitor;
        }

        /// <summary>
        /// Comes from the repository's service provider on every access and can be null.
        /// </summary>
        public object? GalaxyConfiguration => repository.GetService(typeof(IGalaxyConfiguration));

        public IGObjectInfo? GetGObjectInfoFromID(ref int objectID)
        {
            // Not used in OOP
            return null;
        }

        public IGObjectInfo? GetGObjectInfoFromName(string name, Namespace nSpace)
        {
            // Not used in OOP
            return null;
        }

        public object? GetVisualElementMonitor()
        {
            return monitor;
        }

        public IMxReference ResolveReference(string referenceString, string contextString)
        {
            // Not used in OOP
            return null;
        }

        public void GetObject(int ObjectIdToRetrieve, ECODEMODULES eCodeModule, out object ppgObject,
            out ERRORCODE status, out string statusMessage, EPACKAGEPROP ePackageProperty)
        {
            // 4x returns null and aaERR_Objectmayhavebeendeleted (43)
            // if graphic cannot be found by id. If name is valid but prefix invalid,
            // it will match on name and return graphic (even though referenced id was invalid).
            ppgObject = null;
            // Always reports aaERR_Objectmayhavebeendeleted with a null object, so callers treat
            // every id lookup as a missing graphic.
            status = ERRORCODE.aaERR_Objectmayhavebeendeleted;
            statusMessage = String.Empty;
        }

        public byte[] GetGalaxyData(string dataType)
        {
            throw new NotImplementedException();
        }

        public void SetGalaxyData(string dataType, byte[] data)
        {
            throw new NotImplementedException();
        }

        public void SetGraphicDataAndDistributeToGDR(string DataType, byte[] data, string FileNameInGDR)
        {
            throw new NotImplementedException();
        }
    }
}
