/*
 * Supplies command UI data from resources, with keys built from the command name. Spaces and dots
 * in the name become underscores, and a per-field suffix is appended. For example, "File.Save As"
 * with the default suffix reads "File_Save_As_Label", "File_Save_As_AccessKey",
 * "File_Save_As_ToolTip" and "File_Save_As_ShortcutKey". Brushes come from application resources
 * under "File_Save_AsDrawingBrush", a key with no underscore before the suffix.
 */
using System.Reflection;
using System.Resources;
using System.Windows;
using System.Windows.Media;
using JaldeMex.Common.ThrowHelper;

namespace JaldeMex.ValraRio.Controls
{
    public class CommandUIProvider : CommandUIProviderBase
    {
        private readonly ResourceManager resourceManager;
        private readonly string labelSuffix;

        public CommandUIProvider(ResourceManager resourceManager, Assembly assembly)
            : this(resourceManager, assembly, "Label")
        {
        }

        public CommandUIProvider(ResourceManager resourceManager, Assembly assembly, string labelSuffix)
        {
            ThrowHelper.ThrowIfArgumentNull(resourceManager, "resourceManager");
            ThrowHelper.ThrowIfArgumentNull(assembly, "assembly");
            ThrowHelper.ThrowIfArgumentNullOrWhiteSpace(labelSuffix, "labelSuffix");

            this.resourceManager = resourceManager;
            // An underscore is prepended, so a suffix of "Label" becomes "_Label" in every label
            // key.
            this.labelSuffix = "_" + labelSuffix;
        }

        protected override string GetLabel(string commandName)
        {
            // ResourceManager.GetString returns null when the key is absent, so a missing resource
            // yields a null label.
            return resourceManager.GetString(EscapeCommandName(commandName) + labelSuffix);
        }

        protected override string GetAccessKey(string commandName)
        {
            return resourceManager.GetString(EscapeCommandName(commandName) + "_AccessKey");
        }

        protected override string GetToolTip(string commandName)
        {
            return resourceManager.GetString(EscapeCommandName(commandName) + "_ToolTip");
        }

        protected override string GetShortcutKey(string commandName)
        {
            return resourceManager.GetString(EscapeCommandName(commandName) + "_ShortcutKey");
        }

        protected override DrawingBrush GetDrawingBrush(string commandName)
        {
            // TryFindResource returns null for a missing key, and the `as` cast also yields null
            // when the resource is not a DrawingBrush.
            return Application.Current.TryFindResource(EscapeCommandName(commandName) + "DrawingBrush") as DrawingBrush;
        }

        private static string EscapeCommandName(string commandName)
        {
            // Only spaces and dots are replaced; any other character stays in the key as it is.
            return commandName.Replace(' ', '_').Replace('.', '_');
        }
    }
}
