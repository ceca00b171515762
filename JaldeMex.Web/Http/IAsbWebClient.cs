using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace JaldeMex.Web.Http
{
    /// <summary>JSON over HTTP to one ASB service base address.</summary>
    public interface IAsbWebClient
    {
        Uri BaseAddress { get; }

        Task<T> GetAsync<T>(string relativeUri);

        Task<T> PostAsync<T>(string relativeUri, object body);

        Task<bool> PutAsync(string relativeUri, object body);

        Task<T> PostFileAsync<T>(string relativeUri, Stream content, string fileName, IProgress<int> progress, CancellationToken ct);

        Task<bool> DeleteAsync(string relativeUri);

        /// <summary>Sends a request without a body to the base address; true when the server answers with success.</summary>
        Task<bool> EmptyRequest();
    }
}
