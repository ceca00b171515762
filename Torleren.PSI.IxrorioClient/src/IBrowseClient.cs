namespace Torleren.PSI.IxrorioClient;

using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using MELTALIX.OPC.DaServer.ExternalInterfaces;
using MELTALIX.OPC.DaServer.ExternalInterfaces.Da205;
using MELTALIX.OPC.DaServer.ExternalInterfaces.Da300;

/// <summary>
/// Interface for browse client.
/// </summary>
public interface IBrowseClient : IDisposable
{
    /// <summary>
    /// Query the organization.
    /// </summary>
    /// <returns>OPC namespace type.</returns>
    Task<OpcNamespaceType> QueryOrganizationAsync();

    /// <summary>
    /// Browses the specified item.
    /// </summary>
    /// <param name="itemId">The item id.</param>
    /// <param name="browseContinuationPoint">The browse continuation point.</param>
    /// <param name="maxElementsReturned">The maximum elements returned.</param>
    /// <param name="browseFilterType">Type of the browse filter.</param>
    /// <returns>The Opc browse element.</returns>
    Task<(IList<OpcBrowseElement>, string)> BrowseAsync(string itemId, string browseContinuationPoint, uint maxElementsReturned, int browseFilterType);

    /// <summary>
    /// Query the available property list.
    /// </summary>
    /// <param name="itemId">item id.</param>
    /// <returns>tuple containing set of property IDs, descriptions, and their data types.</returns>
    Task<(uint[], string[], ushort[])> QueryAvailablePropertiesAsync(string itemId);

    /// <summary>
    /// Retrieve property/metadata info for a specified item.
    /// </summary>
    /// <param name="itemId">item id.</param>
    /// <param name="propertyIds">the set of properties to retrieve.</param>
    /// <returns>the property values.</returns>
    Task<object[]> GetItemPropertiesAsync(string itemId, uint[] propertyIds);
}
