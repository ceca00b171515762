/*
 * Saves and restores the docking layout of an owner to a file under ConfigPath, using one shared
 * serializer for both directions. ConfigPath must be assigned before either method is called,
 * because it is combined with the owner's LayoutFile to build the path.
 */
using System.IO;
using ActiproSoftware.Windows.Controls.Docking.Serialization;
using NLog;
using JaldeMex.Scada.EquipmentEditor.Shell.ViewModels.Interfaces;

namespace JaldeMex.Scada.EquipmentEditor.Shell.Util
{
    public static class LayoutSerialation
    {
        private static readonly NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// These settings are configured once and apply to every save and load, including tool
        /// windows that are recreated from the file.
        /// </summary>
        private static DockSiteLayoutSerializer LayoutSerializer = new DockSiteLayoutSerializer()
        {
            SerializationBehavior = DockSiteSerializationBehavior.All,
            ToolWindowDeserializationBehavior = DockingWindowDeserializationBehavior.AutoCreate
        };

        public static string ConfigPath;

        public static void SaveLayout(ILayoutSaveable layoutOwner)
        {
            string layoutPath = Path.Combine(ConfigPath, layoutOwner.LayoutFile);

            // This call sits outside the try, so a failure to create the folder reaches the
            // caller, while failures while writing are only logged.
            Directory.CreateDirectory(Path.GetDirectoryName(layoutPath)); // Create directorys if they do not exist

            try
            {
                LayoutSerializer.SaveToFile(layoutPath, layoutOwner.LayoutDockSite);
            }
            catch (IOException e)
            {
                log.Error(e);
            }
        }

        public static void LoadLayout(ILayoutSaveable layoutOwner)
        {
            string layoutPath = Path.Combine(ConfigPath, layoutOwner.LayoutFile);
            // If no saved file exists, the dock site keeps its current layout.
            if (File.Exists(layoutPath))
            {
                // Only IOException is caught here; other exception types thrown by the serializer
                // propagate to the caller.
                try
                {
                    LayoutSerializer.LoadFromFile(layoutPath, layoutOwner.LayoutDockSite);
                }
                catch (IOException e)
                {
                    log.Error(e);
                }
            }
        }
    }
}
