/*
 * Builds the browse web API's entity URLs and sends them through a caller-supplied IAsbWebClient.
 * IFilterOptions supplies the query string that narrows a listing. Every method builds its path
 * with Entities, adds an escaped id or a query where one is needed, and returns the client's task
 * directly, with no awaiting or error handling of its own. The methods take the client as an
 * ordinary first parameter, so they are called as static methods.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using JaldeMex.Asb.Web.CommonV1.Model;
using JaldeMex.Web.Http;

namespace JaldeMex.Asb.Web.CommonV1.Model
{
    /// <summary>Paging and filter of an entity query (query string of the browse web API).</summary>
    public interface IFilterOptions
    {
        /// <summary>
        /// Returns the text that goes after the '?', without the '?' itself. ReadEntitiesAsync
        /// appends this text without escaping it, so any encoding it needs must already be done
        /// here.
        /// </summary>
        string ToQueryString();
    }
}

namespace JaldeMex.Asb.Web.BrowseV1
{
    /// <summary>The browse web API's entity calls (api/browse/v1/{instance}/entities/{type}[/{id}]) over any ASB web client.</summary>
    public static class AsbWebClientExtensions
    {
        public static Task<PagedCollection<TEntity>> ReadEntitiesAsync<TEntity>(IAsbWebClient client, string instanceName, string entityType)
        {
            return client.GetAsync<PagedCollection<TEntity>>(Entities(instanceName, entityType));
        }

        public static Task<PagedCollection<TEntity>> ReadEntitiesAsync<TEntity>(IAsbWebClient client, string instanceName, string entityType, IFilterOptions filterOptions)
        {
            // A null filter and an empty query string both leave the bare collection URL. For
            // example, a query of offset=20&limit=10 for type Device gives
            // .../entities/Device?offset=20&limit=10.
            var query = filterOptions?.ToQueryString();
            return client.GetAsync<PagedCollection<TEntity>>(Entities(instanceName, entityType) + (string.IsNullOrEmpty(query) ? string.Empty : "?" + query));
        }

        public static Task<TEntity> ReadEntityAsync<TEntity>(IAsbWebClient client, string instanceName, string entityType, string entityId)
        {
            // The id is escaped as a single path segment, so an id of a/b is sent as a%2Fb and
            // does not add a path level.
            return client.GetAsync<TEntity>(Entities(instanceName, entityType) + "/" + Uri.EscapeDataString(entityId));
        }

        public static Task<TEntity> CreateEntityAsync<TEntity>(IAsbWebClient client, string instanceName, string entityType, TEntity entity)
        {
            return client.PostAsync<TEntity>(Entities(instanceName, entityType), entity);
        }

        public static Task<bool> ReplaceEntityAsync<TEntity>(IAsbWebClient client, string instanceName, string entityType, string entityId, TEntity entity)
        {
            return client.PutAsync(Entities(instanceName, entityType) + "/" + Uri.EscapeDataString(entityId), entity);
        }

        public static Task<bool> DeleteEntityAsync(IAsbWebClient client, string instanceName, string entityType, string entityId, string rowVersion)
        {
            // A null row version is sent as an empty one, giving ?rowVersion=, because
            // Uri.EscapeDataString throws on null.
            return client.DeleteAsync(Entities(instanceName, entityType) + "/" + Uri.EscapeDataString(entityId) + "?rowVersion=" + Uri.EscapeDataString(rowVersion ?? string.Empty));
        }

        public static Task<TEntity> CreateFileEntityAsync<TEntity>(IAsbWebClient client, string instanceName, string entityType, Stream content, string fileName, IProgress<int> progress, CancellationToken ct)
        {
            // The progress reporter and the cancellation token are passed unchanged to the
            // client's file upload.
            return client.PostFileAsync<TEntity>(Entities(instanceName, entityType), content, fileName, progress, ct);
        }

        private static string Entities(string instanceName, string entityType)
        {
            // Instance Plant A and type Asb.Deployment.DeviceEntity give
            // api/browse/v1/Plant%20A/entities/Asb.Deployment.DeviceEntity. The path has no
            // leading or trailing slash, and the callers add "/" or "?" themselves.
            return "api/browse/v1/" + Uri.EscapeDataString(instanceName) + "/entities/" + Uri.EscapeDataString(entityType);
        }
    }
}
