/*
 * Maps command identifiers to vector icons taken from a shared resource dictionary, and also looks
 * up any other icon resource by name. The constructor reads the dictionary once and fills a
 * case-insensitive table that pairs each command id with a resource, with several ids sharing one
 * resource. Callers reach a shared instance through Instance, which is built on first access when
 * none exists yet.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace JaldeMex.ValraRio.Controls
{
    internal class IconProvider : global::JaldeMex.ValraRio.Controls.IIconProvider
    {
        /// <summary>
        /// Lock object guarding creation of the shared instance.
        /// </summary>
        private static readonly object syncRoot = new object();

        /// <summary>
        /// Marked volatile so a reference written by one thread is read fresh by other threads
        /// instead of from a cached value.
        /// </summary>
        private static volatile IconProvider instance;
        /// <summary>
        /// Kept after construction so GetIconVector can resolve names that are not in the command
        /// table.
        /// </summary>
        private readonly ResourceDictionary resourceDictionary;

        /// <summary>
        /// Keys compare with OrdinalIgnoreCase, so "global.help" finds the "Global.Help" entry. A
        /// value is null when its named resource is not a DependencyObject.
        /// </summary>
        private readonly Dictionary<string, DependencyObject> commandIconVectors;

        public IconProvider()
        {
            resourceDictionary = ArchestraResourceDictionary.ResourceDictionary;

            // The initializer calls Add for each entry, so a repeated key throws
            // ArgumentException; because comparison ignores case, two keys that differ only in
            // case also count as a repeat.
            commandIconVectors = new Dictionary<string, DependencyObject>(StringComparer.OrdinalIgnoreCase)
            {
                {"Run", resourceDictionary["Run"] as DependencyObject},
                {"Global.RunTorleren32", resourceDictionary["Run"] as DependencyObject},
                {"Global.LaunchRuntimeManager", resourceDictionary["aaIconWorkstation"] as DependencyObject},
                {"Global.LaunchComputerSetupWizard", resourceDictionary["Settings"] as DependencyObject},
                {"Global.LaunchProfileWizard", resourceDictionary["aaIconProfile"] as DependencyObject},
                {"Compile", resourceDictionary["aaIconAssign"] as DependencyObject},
                {"Global.CompileProject", resourceDictionary["aaIconAssign"] as DependencyObject},
                {"Global.Pack", resourceDictionary["Organize"] as DependencyObject},
                {"Global.Help", resourceDictionary["aaIconHelp"] as DependencyObject},

                {"Topology.AddNewComputer", resourceDictionary["aaIconAdd"] as DependencyObject},
                {"Add", resourceDictionary["aaIconAdd"] as DependencyObject},
                {"Project.AddNewProject", resourceDictionary["aaIconAdd"] as DependencyObject},
                {"Project.AddProjectLink", resourceDictionary["aaIconLinked"] as DependencyObject},
                {"Remove", resourceDictionary["aaIconRemove"] as DependencyObject},
                {"Project.RemoveProject", resourceDictionary["aaIconRemove"] as DependencyObject},
                {"Project.RemoveProjectLink", resourceDictionary["aaIconUnlinked"] as DependencyObject},
                {"Project.CopyProject", resourceDictionary["aaIconDuplicate"] as DependencyObject},
                {"Archive", resourceDictionary["aaIconExport"] as DependencyObject},
                {"Project.BackupProject", resourceDictionary["aaIconExport"] as DependencyObject},
                {"Project.RestoreProject", resourceDictionary["aaIconImport"] as DependencyObject},
                {"Tags To Device", resourceDictionary["aaIconCommand_Import"] as DependencyObject},
                {"Project.ImportTags", resourceDictionary["aaIconCommand_Import"] as DependencyObject},
                {"Project.ExportTags", resourceDictionary["aaIconCommand_Export"] as DependencyObject},
                {"Project.RefreshLinkedTags", resourceDictionary["aaIconBuild"] as DependencyObject},

                {"Deployment", resourceDictionary["aaIconCloud"] as DependencyObject},
                {"Project.AsbDeploymentPreparation", resourceDictionary["aaIconScreen"] as DependencyObject},
                {"Project.Pack", resourceDictionary["Organize"] as DependencyObject},

                {"Project.ShowProjectProperties", resourceDictionary["aaIconRecipeScript"] as DependencyObject},
                {"Project.OpenCurrentProjectFolder", resourceDictionary["aaIconFolder"] as DependencyObject},

                {"Edit", resourceDictionary["aaIconEdit"] as DependencyObject},
                {"Miscellaneous.LaunchProjectEditor", resourceDictionary["aaIconEdit"] as DependencyObject},
                {"Miscellaneous.LaunchGrahicsBuilder", resourceDictionary["aaIconGraphic"] as DependencyObject},
                {"Miscellaneous.LaunchCicodeEditor", resourceDictionary["aaIconScript"] as DependencyObject},
                {"Miscellaneous.LaunchEquipmentEditor", resourceDictionary["aaIconServices"] as DependencyObject},

                {"Folders", resourceDictionary["Open"] as DependencyObject},
                {"Miscellaneous.OpenDataFolder", resourceDictionary["aaIconFolder"] as DependencyObject},
                {"Miscellaneous.OpenConfigFolder", resourceDictionary["aaIconFolder"] as DependencyObject},
                {"Miscellaneous.OpenLogsFolder", resourceDictionary["aaIconFolder"] as DependencyObject},

                {"Miscellaneous.LaunchComputerSetupEditor", resourceDictionary["Manage"] as DependencyObject},
                {"Miscellaneous.LaunchMigrationTool", resourceDictionary["aaIconDataChange"] as DependencyObject},
                {"Miscellaneous.SetOptions", resourceDictionary["aaIconDataChange"] as DependencyObject},
                {"Miscellaneous.NewDevice", resourceDictionary["aaIconScript"] as DependencyObject},

                {"License.LaunchLicenseManager", resourceDictionary["aaIconLicense"] as DependencyObject},
                {"License.LaunchLicenseServer", resourceDictionary["aaIconLicenseServer"] as DependencyObject},
                {"License.LaunchSentinelkeyUpdate", resourceDictionary["aaIconActivate"] as DependencyObject},
                {"License.LaunchAELLicenseManager", resourceDictionary["aaIconLicense"] as DependencyObject}
            };
        }

        public static IconProvider Instance
        {
            get
            {
                // When no instance is stored yet, one is constructed under syncRoot and stored;
                // later calls return the stored one.
                if (instance == null)
                {
                    lock (syncRoot)
                    {
                        instance = new IconProvider();
                    }
                }

                return instance;
            }
        }

        public DependencyObject GetCommandIconVector(string commandId)
        {
            // A null id is rejected with ArgumentNullException before the lookup.
            if (commandId == null)
            {
                throw new ArgumentNullException(nameof(commandId));
            }

            // Both an unknown id and an id whose resource did not cast to DependencyObject end up
            // returning null, so callers cannot tell these two cases apart.
            if (commandIconVectors.TryGetValue(commandId, out var icon))
            {
                return icon;
            }

            return null;
        }

        public Visual GetIconVector(string iconName)
        {
            // Any resource key is accepted; the as cast yields null when the resource is not a
            // Visual.
            return resourceDictionary[iconName] as Visual;
        }
    }
}
