/*
 * Posts the running project's path, name and version as JSON to the connectivity server. The name
 * and version come from the last two segments of the path. A warning is logged when the post fails
 * or answers with a non-success status.
 */
namespace Torleren.PelnoVik.RuntimeManager
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Net.Http;
    using System.Text;
    using Torleren.PelnoVik.RuntimeConfiguration;
    using Torleren.Platform.Logging;

    /// <summary>
    /// Tells the connectivity server which project runs: posts the project path, name and version
    /// to its project configuration endpoint ([Connectivity] ServerUrl of the product ini).
    /// </summary>
    public static class NotifyConnectivityServer
    {
        /// <summary>
        /// One client with a ten-second timeout is shared by every call.
        /// </summary>
        private static readonly HttpClient Client = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };

        public static System.Threading.Tasks.Task NotifyProjectConfigurationAsync(string projectPath)
        {
            string url = TorlerenParameterWrapper.GetEnvStr("Connectivity", "ServerUrl", "http://127.0.0.1:5000").TrimEnd('/') + "/api/v1/projectConfiguration";
            // The last path segment is the name and the one before it the version: for
            // \Projects\2.0\Plant the name is Plant and the version is 2.0. A single segment gives
            // no version.
            string[] parts = projectPath.TrimEnd('\\', '/').Split('\\', '/');
            string json = string.Format("{{\"ProjectPath\":{0},\"ProjectName\":{1},\"ProjectVersion\":{2}}}",
                Quote(projectPath), Quote(parts[parts.Length - 1]), Quote(parts.Length > 1 ? parts[parts.Length - 2] : string.Empty));
            return Client.PostAsync(url, new StringContent(json, Encoding.UTF8, "application/json")).ContinueWith(t =>
            {
                if (t.IsFaulted || !t.Result.IsSuccessStatusCode)
                {
                    Logger.Write(string.Format("Could not notify the connectivity server at {0} of project {1}", url, projectPath), 0, TraceEventType.Warning, "RuntimeManager");
                }
            });
        }

        private static string Quote(string text)
        {
            // Backslashes are escaped before quotes so that the backslash added for a quote is not
            // doubled again: a"b\c becomes "a\"b\\c".
            return "\"" + text.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        }
    }
}
