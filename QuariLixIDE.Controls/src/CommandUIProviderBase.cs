/*
 * Gives each command name its label, access key, tooltip, icon and shortcut by wrapping abstract
 * per-name lookups, which subclasses implement, in cached observable objects. GetUI builds and
 * caches one such object per name the first time the name has a non-empty label. Every provider
 * adds itself to a shared static list when constructed, and static Refresh walks all cached
 * objects on every provider to raise change notifications, so bound views read the lookups again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using ArchestrA.Visualization.Client.Common;
using JaldeMex.Common.ThrowHelper;
using ThrowHelper = JaldeMex.Common.ThrowHelper.ThrowHelper;

namespace JaldeMex.ValraRio.Controls
{
    /// <summary>
    /// Every instance is kept in a static list for the process lifetime, so Refresh can re-raise
    /// change notifications on all UIs, for instance after a culture switch.
    /// </summary>
    public abstract class CommandUIProviderBase : ICommandUIProvider
    {
        private static readonly IList<CommandUIProviderBase> providers = new List<CommandUIProviderBase>();
        /// <summary>
        /// The default string comparer is case-sensitive, so "Save" and "save" would get separate
        /// entries.
        /// </summary>
        private readonly IDictionary<string, AutoCommandUI> commands = new Dictionary<string, AutoCommandUI>();

        protected CommandUIProviderBase()
        {
            // This runs before the derived constructor body, and nothing here calls the abstract
            // getters, so no subclass state is read yet.
            providers.Add(this);
        }

        public static void Refresh()
        {
            // Names whose label was empty were never cached, so they receive no notification here.
            foreach (var command in providers.SelectMany(p => p.commands.Values))
            {
                command.Refresh();
            }
        }

        /// <summary>
        /// Returns null when no label resource exists. Such misses are not cached, so the lookup is
        /// retried on the next call.
        /// </summary>
        public ICommandUI GetUI(string commandName)
        {
            ThrowHelper.ThrowIfArgumentNullOrWhiteSpace(commandName, "commandName");
            AutoCommandUI commandUI;
            // GetLabel runs only on a cache miss. For example, the first call for a name with a
            // non-empty label builds and stores a UI, and later calls return it without calling
            // GetLabel. If the label is empty, the failed TryGetValue has left commandUI null.
            if (!commands.TryGetValue(commandName, out commandUI) && !string.IsNullOrEmpty(GetLabel(commandName)))
            {
                // The getters are looked up again on each read, so values follow the current
                // resource culture and Refresh only needs to raise notifications.
                commandUI = new AutoCommandUI(
                    () => GetLabel(commandName),
                    () => GetAccessKey(commandName),
                    () => GetToolTip(commandName),
                    () => GetDrawingBrush(commandName),
                    () => GetShortcutKey(commandName));
                commands.Add(commandName, commandUI);
            }

            return commandUI;
        }

        protected abstract string GetLabel(string commandName);

        protected abstract string GetAccessKey(string commandName);

        protected abstract string GetToolTip(string commandName);

        protected abstract string GetShortcutKey(string commandName);

        protected abstract DrawingBrush GetDrawingBrush(string commandName);

        private sealed class AutoCommandUI : NotificationObject, ICommandUI
        {
            private readonly Func<string> getLabel;
            private readonly Func<string> getAccessKey;
            private readonly Func<string> getToolTip;
            private readonly Func<DrawingBrush> getDrawingBrush;
            private readonly Func<string> getShortcutKey;

            public AutoCommandUI(Func<string> getLabel, Func<string> getAccessKey, Func<string> getToolTip, Func<DrawingBrush> getDrawingBrush, Func<string> getShortcutKey)
            {
                this.getDrawingBrush = getDrawingBrush;
                this.getLabel = getLabel;
                this.getAccessKey = getAccessKey;
                this.getToolTip = getToolTip;
                this.getShortcutKey = getShortcutKey;
                // ShowLabel is stored, not looked up, and Refresh raises no notification for it.
                this.ShowLabel = true;
            }

            public string Label
            {
                get { return getLabel(); }
            }

            public string AccessKey
            {
                get { return getAccessKey(); }
            }

            public string ToolTip
            {
                get { return getToolTip(); }
            }

            public DrawingBrush DrawingBrush
            {
                get { return getDrawingBrush(); }
            }

            public string ShortcutKey
            {
                get { return getShortcutKey(); }
            }

            public bool ShowLabel { get; set; }

            public void Refresh()
            {
                // Each property getter calls its lookup again when a binding reacts, so one
                // notification per property is enough to show the new value.
                base.RaisePropertyChanged(() => Label);
                base.RaisePropertyChanged(() => AccessKey);
                base.RaisePropertyChanged(() => ToolTip);
                base.RaisePropertyChanged(() => DrawingBrush);
                base.RaisePropertyChanged(() => ShortcutKey);
            }
        }
    }
}
