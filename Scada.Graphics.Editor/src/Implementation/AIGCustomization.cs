/*
 * Adjusts an already built graphic editor form. It re-points the help command to a help provider
 * taken from the service provider, removes some command types from the main menu and the top
 * toolbar, and sets an app-domain value. Customize runs these steps in a fixed order. The form
 * must already contain its command manager, its menu and the named toolbar controls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using ArchestrA.Visualization.GraphicEditor;
using JaldeMex.Common.Util;

namespace JaldeMex.Graphics.Editor.Implementation
{
    /// <summary>
    /// Class for customizations to the graphic editor based on edge usage.
    /// </summary>
    internal sealed class AIGCustomization
    {
        /// <summary>
        /// Command types stripped from menu items; an item with no command never matches, because
        /// the null type never equals an enum value.
        /// </summary>
        private readonly aaCommandType[] unsupportedMenuItems = new[]
        {
            aaCommandType.POP_UP_TABLE_ANIMATION_WIN,
            aaCommandType.MENU_ANIMATION,
            aaCommandType.MENU_SWITCH_TO_XML_NAMING_RULE
        };
        /// <summary>
        /// Command types stripped from the top toolbar; this list differs from the menu list.
        /// </summary>
        private readonly aaCommandType[] unsupportedToolbarItems = new[]
        {
            aaCommandType.POP_UP_TABLE_ANIMATION_WIN,
            aaCommandType.SWITCH_TO_XML_NAMING_RULE
        };
        private readonly IServiceProvider serviceProvider;
        private readonly aaGraphicEditorForm form;

        public AIGCustomization(IServiceProvider serviceProvider, aaGraphicEditorForm form)
        {
            this.serviceProvider = serviceProvider;
            this.form = form;
        }

        public void Customize()
        {
            UpdateCommands();
            RemoveMenuItems();
            RemoveToolboxItems();
            RemoveToolbarItems();
        }

        private void UpdateCommands()
        {
            var helpCommand = form.CommandManager.GetCommand(aaCommandType.MENU_LEAD_GRAPHIC_EDITOR_HELP);
            // The IHelpProvider is looked up inside the handler, so it is resolved on each click
            // rather than when the handler is set.
            helpCommand.OnCommand = (s, e) => serviceProvider.GetService<IHelpProvider>().ShowHelp(HelpTopicId.IndustrialGraphicEditor);
        }

        private void RemoveMenuItems()
        {
            // Only items directly under each top-level menu are checked; deeper submenus are left
            // as they are.
            foreach (aaCommandMenuItem parent in form.CommandMainMenu.MenuItems)
            {
                // ToList takes a copy first, so removing items does not modify the collection
                // while it is being enumerated.
                var toRemove = parent.MenuItems.Cast<aaCommandMenuItem>()
                    .Where(menuItem => unsupportedMenuItems.Any(element => element.Equals(menuItem.Command?.Type))).ToList();
                foreach (var menuItem in toRemove)
                    parent.MenuItems.Remove(menuItem);
            }
        }

        private void RemoveToolbarItems()
        {
            const string ToolBarPanelName = "m_toolbarPanel";
            const string ToolBarName = "m_tbarTop";
            string[] RelativelyPositionedControlNames = { "m_tbarTop2", "m_zoomPercentCombo", "m_toolBarShadePanelTop" };

            // Find searches direct children only, and [0] throws if the named control is missing.
            var commandPanel = (Panel)form.Controls.Find(ToolBarPanelName, false)[0];
            var commandToolBar = (aaCommandToolBar)commandPanel.Controls.Find(ToolBarName, false)[0];
            var toRemove = commandToolBar.Buttons.Cast<aaCommandToolBarButton>()
                .Where(button => unsupportedToolbarItems.Any(element => element.Equals(button.Command?.Type))).ToList();
            // Total width freed. For example, removing two 23-pixel buttons narrows the toolbar by
            // 46, and each listed control moves 46 to the left.
            var gap = 0;
            foreach (var button in toRemove)
            {
                // The width is read before removal, while the button is still part of the toolbar.
                var width = button.Rectangle.Width;
                commandToolBar.Buttons.Remove(button);
                commandToolBar.Width -= width;
                gap += width;
            }
            foreach( var name in RelativelyPositionedControlNames)
            {
                var relativelyPositionedControl = commandPanel.Controls.Find(name, false)[0];
                relativelyPositionedControl.Left -= gap;
            }
        }

        private void RemoveToolboxItems()
        {
            // Toolbox items are not touched here; the method only stores "isEdge" as true in the
            // current AppDomain's data.
            AppDomain.CurrentDomain.SetData("isEdge", true);
        }
    }
}
