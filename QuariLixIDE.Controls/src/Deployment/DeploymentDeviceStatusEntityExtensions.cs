/*
 * Condenses a device's per-package-handler status reports into one runtime status for display.
 * GetTorlerenRuntimeStatus parses each handler's JSON report and records that handler's state in
 * the shared static dictionary. It merges the active project names and versions into one
 * "name(version)" label, using "?" where reports disagree. It also intersects the package types
 * each handler supports. When two or more handlers report, GetCombinedStatus folds the recorded
 * states into one by a fixed precedence, and GetValue reads one report field as text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json;
using JaldeMex.Asb.Deployment.Core.Model;
using JaldeMex.ValraRio.Services;
using JaldeMex.Scada.Deployment.Model;

namespace JaldeMex.ValraRio.Controls.Deployment
{
    public static class DeploymentDeviceStatusEntityExtensions
    {
        /// <summary>
        /// Shared by every call. Each online call clears it, the loop fills it with one state per
        /// accepted handler key, and GetCombinedStatus then reads it, so the combine step must run
        /// after the loop of the same call.
        /// </summary>
        private static IDictionary<string, DeploymentNodeStatus> packageHandlerStatusDictionary = new Dictionary<string, DeploymentNodeStatus>();

        public static DeploymentTorlerenRuntimeStatus GetTorlerenRuntimeStatus(this DeviceStatusEntity deviceStatusEntity)
        {
            // These defaults are returned unchanged when the device is offline or has no reports,
            // and they also survive when every report is skipped.
            var deploymentTorlerenRuntimeStatus = new DeploymentTorlerenRuntimeStatus
            {
                ActiveProjectVersion = Resources.None_Label, 
                ActiveProjectToolTipText = Resources.None_Label,
                Status = DeploymentNodeStatus.Undefined,
            };

            // Stays empty when no report is processed, so SupportedPackageTypes is never null on
            // return.
            var supportedPackageTypes = new HashSet<string>();

            if(deviceStatusEntity.IsOnline && deviceStatusEntity.PackageHandlerStatus.Count > 0)
            {
                string activeProjectName = string.Empty, activeProjectVersion = string.Empty;
                packageHandlerStatusDictionary.Clear();

                // Marks the first report that reaches the type step; its types seed the set, and
                // later reports can only narrow it.
                bool isInitial = true;

                foreach(var packageHandlerStatusItem in deviceStatusEntity.PackageHandlerStatus)
                {
                    var statusDictionary = JsonConvert.DeserializeObject<IDictionary<string, object>>(packageHandlerStatusItem.Value.ToString());

                    // A report missing any of the three required fields is skipped entirely: it
                    // records no state and takes no part in the project merge or the type
                    // intersection.
                    if(statusDictionary is null
                        || !statusDictionary.ContainsKey("RuntimeState")
                        || !statusDictionary.ContainsKey("ActiveProjectName")
                        || !statusDictionary.ContainsKey("ActiveProjectVersion"))
                    {
                        continue;
                    }

                    var status = statusDictionary["RuntimeState"];

                    // A present but null RuntimeState is recorded as InvalidVersion, and that
                    // report then skips the project and package-type handling below.
                    if(status is null)
                    {
                        deploymentTorlerenRuntimeStatus.Status = DeploymentNodeStatus.InvalidVersion;
                        packageHandlerStatusDictionary.Add(packageHandlerStatusItem.Key, deploymentTorlerenRuntimeStatus.Status);
                        continue;
                    }

                    // Overwritten per report, so with a single handler the last accepted report's
                    // state is the result. The text must be a DeploymentNodeStatus name or number,
                    // or Enum.Parse throws out of this method.
                    deploymentTorlerenRuntimeStatus.Status = (DeploymentNodeStatus) Enum.Parse(typeof(DeploymentNodeStatus), status.ToString());

                    var localActiveProjectName = GetValue(statusDictionary, "ActiveProjectName");
                    var localActiveProjectVersion = GetValue(statusDictionary, "ActiveProjectVersion");

                    // for runtime manager, in some abnormal case, there semms could be 2 package handler reporting status, but there was no active project name and version, like SC node runtime manager,
                    // in this case, one package handler will report no active project and version for DP IDE package type. the way need to ignore and not set for that one.

                    if(string.IsNullOrEmpty(activeProjectName) || string.IsNullOrEmpty(activeProjectVersion))
                    {
                        // Values come from this report while the kept name or version is still
                        // empty, so an empty report does not block a later one; e.g. ("Plant","")
                        // then ("Plant","3") keeps Plant and 3.
                        activeProjectName = localActiveProjectName;
                        activeProjectVersion = localActiveProjectVersion;
                    }
                    else if(!string.IsNullOrEmpty(localActiveProjectName))
                    {
                        if(activeProjectName.Equals(localActiveProjectName))
                        {
                            // Same project with a different non-empty version, e.g. "3" then "4",
                            // gives version "?" and the different-version tooltip; an empty
                            // version here is ignored.
                            if(!string.IsNullOrEmpty(localActiveProjectVersion) && !activeProjectVersion.Equals(localActiveProjectVersion))
                            {
                                activeProjectVersion = "?";
                                deploymentTorlerenRuntimeStatus.ActiveProjectToolTipText = Resources.ActiveProjectVersionIsDifferent_ToolTip;
                            }
                        }
                        else
                        {
                            // A different project name marks both parts "?", and later reports
                            // leave them as "?".
                            activeProjectName = "?";
                            activeProjectVersion = "?";
                            deploymentTorlerenRuntimeStatus.ActiveProjectToolTipText = Resources.ActiveProjectIsDifferent_ToolTip;
                        }
                    }

                    // Rebuilt after every report: no name gives None_Label, and a name with an
                    // empty version gives the name followed by Local_Label in parentheses.
                    // Otherwise the result is e.g. "Plant(3)", "Plant(?)" or "?(?)".
                    deploymentTorlerenRuntimeStatus.ActiveProjectVersion = string.IsNullOrEmpty(activeProjectName) ?
                        Resources.None_Label : string.Format(CultureInfo.InvariantCulture, "{0}({1})", activeProjectName, string.IsNullOrEmpty(activeProjectVersion) ? Resources.Local_Label : activeProjectVersion);

                    // The tooltip mirrors the label only while nothing is "?", so a mismatch
                    // tooltip set above stays for the rest of the loop.
                    if(!activeProjectName.Equals("?") && !activeProjectVersion.Equals("?"))
                    {
                        deploymentTorlerenRuntimeStatus.ActiveProjectToolTipText = deploymentTorlerenRuntimeStatus.ActiveProjectVersion;
                    }

                    // The nested value's text is parsed again as a JSON string array; a report
                    // without the key counts as supporting nothing.
                    IEnumerable<string> supportedPackageTypesPerNode = statusDictionary.ContainsKey("SupportedPackageTypes")
                        ? JsonConvert.DeserializeObject<string[]>(statusDictionary["SupportedPackageTypes"].ToString())
                        : Enumerable.Empty<string>();

                    if(isInitial)
                    {
                        supportedPackageTypes.AddRange(supportedPackageTypesPerNode);
                        isInitial = false;
                    }
                    else
                    {
                        // Keeps only the types that every processed report lists, e.g. {A,B} then
                        // {B,C} leaves {B}; a report without the key empties the set.
                        supportedPackageTypes.IntersectWith(supportedPackageTypesPerNode);
                    }

                    packageHandlerStatusDictionary.Add(packageHandlerStatusItem.Key, deploymentTorlerenRuntimeStatus.Status);
                }

                // Counts all reports, skipped ones included. With two reports and one skipped, the
                // result is the recorded report's state; with all skipped it is Undefined.
                if(deviceStatusEntity.PackageHandlerStatus.Count >= 2)
                {
                    deploymentTorlerenRuntimeStatus.Status = GetCombinedStatus();
                }
            }

            deploymentTorlerenRuntimeStatus.SupportedPackageTypes = supportedPackageTypes;

            return deploymentTorlerenRuntimeStatus;
        }

        /// <summary>
        /// Folds the recorded states pairwise in dictionary order, and equal states pass through.
        /// Error wins if either side is Error or the pair is Stopped/InvalidVersion; failing that,
        /// Running, then Disconnected, then Warning. Stopped with NoLicenseValid gives Error,
        /// InvalidVersion with NoLicenseValid gives NoLicenseValid, and any other pair keeps the
        /// running result. E.g. Stopped, Running, Error gives Running, then Error.
        /// </summary>
        private static DeploymentNodeStatus GetCombinedStatus()
        {
            var return_nodeStatus = DeploymentNodeStatus.Undefined;
            int i = 0;
            foreach(var ds in packageHandlerStatusDictionary)
            {
                // The first entry seeds the result and then equals itself, so it reaches continue;
                // an empty dictionary returns Undefined.
                if(i == 0)
                {
                    return_nodeStatus = ds.Value;
                    i++;
                }

                if(return_nodeStatus == ds.Value)
                {
                    continue;
                }

                if(return_nodeStatus == DeploymentNodeStatus.Error
                || ds.Value == DeploymentNodeStatus.Error
                || (return_nodeStatus == DeploymentNodeStatus.Stopped && ds.Value == DeploymentNodeStatus.InvalidVersion)
                || (return_nodeStatus == DeploymentNodeStatus.InvalidVersion && ds.Value == DeploymentNodeStatus.Stopped))
                {
                    return_nodeStatus = DeploymentNodeStatus.Error;
                }
                else if(return_nodeStatus == DeploymentNodeStatus.Running || ds.Value == DeploymentNodeStatus.Running)
                {
                    return_nodeStatus = DeploymentNodeStatus.Running;
                }
                else if(return_nodeStatus == DeploymentNodeStatus.Disconnected || ds.Value == DeploymentNodeStatus.Disconnected)
                {
                    return_nodeStatus = DeploymentNodeStatus.Disconnected;
                }
                else if(return_nodeStatus == DeploymentNodeStatus.Warning || ds.Value == DeploymentNodeStatus.Warning)
                {
                    return_nodeStatus = DeploymentNodeStatus.Warning;
                }
                else if((return_nodeStatus == DeploymentNodeStatus.NoLicenseValid && ds.Value == DeploymentNodeStatus.Stopped)
                     || (return_nodeStatus == DeploymentNodeStatus.Stopped && ds.Value == DeploymentNodeStatus.NoLicenseValid))
                {
                    return_nodeStatus = DeploymentNodeStatus.Error;
                }
                else if((return_nodeStatus == DeploymentNodeStatus.NoLicenseValid && ds.Value == DeploymentNodeStatus.InvalidVersion)
                     || (return_nodeStatus == DeploymentNodeStatus.InvalidVersion && ds.Value == DeploymentNodeStatus.NoLicenseValid))
                {
                    return_nodeStatus = DeploymentNodeStatus.NoLicenseValid;
                }
            }

            return return_nodeStatus;
        }

        private static string GetValue(IDictionary<string, object> statusDictionary, string statusKey)
        {
            // The key must exist because the indexer throws otherwise, and the caller checks it
            // first; null and empty values both come back as an empty string.
            var value = statusDictionary[statusKey];
            return value is null || string.IsNullOrEmpty(value.ToString()) ? string.Empty : value.ToString();
        }
    }
}
