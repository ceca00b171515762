/*
 * Reads settings from a package instance's JSON blob and compares instances by package id, deploy
 * restart mode and profile name. Each getter parses the blob afresh, so IsMatching parses it
 * twice.
 */
using System;
using Torleren.PelnoVik.RuntimeManager;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using JaldeMex.Asb.Deployment.Core.Model;

namespace JaldeMex.ValraRio.Controls
{
    public static class PackageInstanceEntityExtensions
    {
        public static bool IsMatching(this PackageInstanceEntity packageInstance, string packageId, string profileName,
            DeployRestartMode deployRestartMode)
        {
            // The package id must match exactly, while the profile name ignores case: a blob with
            // ProfileName "Dev" matches "dev".
            return packageId == packageInstance.PackageId &&
                   deployRestartMode == GetDeployRestartMode(packageInstance) &&
                   string.Compare(profileName, GetProfileName(packageInstance), StringComparison.OrdinalIgnoreCase) == 0;
        }

        public static string GetProfileName(this PackageInstanceEntity packageInstance)
        {
            var json = GetJsonContainer(packageInstance);
            return json["ProfileName"] == null
                ? string.Empty
                : json["ProfileName"].ToObject<string>();
        }

        public static DeployRestartMode GetDeployRestartMode(this PackageInstanceEntity packageInstance)
        {
            var json = GetJsonContainer(packageInstance);
            // A blob without DeployRestartMode counts as Online, just as a missing ProfileName
            // gives an empty string.
            return json["DeployRestartMode"] == null
                ? DeployRestartMode.Online
                : json["DeployRestartMode"].ToObject<DeployRestartMode>();
        }

        private static JContainer GetJsonContainer(this PackageInstanceEntity packageInstance)
        {
            // A blob that is not a string is read as an empty string. When parsing yields null, an
            // empty JSON object is used instead, so both getters fall back to their defaults.
            return JsonConvert.DeserializeObject<JContainer>(packageInstance.Blob as string ?? string.Empty) 
                   ?? JsonConvert.DeserializeObject<JContainer>("{}");
        }
    }

}
