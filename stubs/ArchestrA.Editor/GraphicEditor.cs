// Stand-in for the ArchestrA graphic editor (ArchestrA.Visualization.GraphicEditor): the editor window the graphics
// editor (017) hosts. It edits the graphic's content as text; embedded symbols are lines "embed:<name>".
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using ArchestrA.IDE.Extensibility;

namespace ArchestrA.Visualization.GraphicEditor
{
    public enum DefaultNamespaces
    {
        ArchestraNameSpace,
    }

    public enum aaEditorFormLaunchPoint
    {
        IDE,
        StandAlone,
    }

    public enum aaCommandType
    {
        SaveAndClose,
        MENU_ANIMATION,
        MENU_SWITCH_TO_XML_NAMING_RULE,
        MENU_LEAD_GRAPHIC_EDITOR_HELP,
        POP_UP_TABLE_ANIMATION_WIN,
        SWITCH_TO_XML_NAMING_RULE,
    }

    public interface IaaServiceManager
    {
        void RegisterService(Type serviceType, object service);
    }

    public class aaCommand
    {
        public aaCommand(aaCommandType type)
        {
            this.Type = type;
        }

        public aaCommandType Type { get; }

        public EventHandler OnCommand { get; set; }
    }

    public class aaCommandManager
    {
        private readonly Dictionary<aaCommandType, aaCommand> commands = new Dictionary<aaCommandType, aaCommand>();

        public aaCommand GetCommand(aaCommandType type)
        {
            if (!this.commands.TryGetValue(type, out var command))
            {
                this.commands[type] = command = new aaCommand(type);
            }

            return command;
        }
    }

    public class aaCommandMenuItem
    {
        public aaCommandMenuItem(string text, aaCommand command)
        {
            this.Text = text;
            this.Command = command;
        }

        public string Text { get; }

        public aaCommand Command { get; }

        public List<aaCommandMenuItem> MenuItems { get; } = new List<aaCommandMenuItem>();
    }

    public class aaCommandMainMenu
    {
        public List<aaCommandMenuItem> MenuItems { get; } = new List<aaCommandMenuItem>();
    }

    public class aaCommandToolBarButton
    {
        public aaCommandToolBarButton(aaCommand command, Rectangle rectangle)
        {
            this.Command = command;
            this.Rectangle = rectangle;
        }

        public aaCommand Command { get; }

        public Rectangle Rectangle { get; }
    }

    public class aaCommandToolBar : Control
    {
        public List<aaCommandToolBarButton> Buttons { get; } = new List<aaCommandToolBarButton>();
    }

    /// <summary>The root of a graphic; changing it makes the editor dirty.</summary>
    public class aaGraphicContainer
    {
        private string description = string.Empty;

        public static DefaultNamespaces AppNamespace { get; set; }

        internal event EventHandler Changed;

        public string Description
        {
            get => this.description;
            set
            {
                this.description = value ?? string.Empty;
                this.Changed?.Invoke(this, EventArgs.Empty);
            }
        }
    }

    /// <summary>The graphic editor window; its site supplies the content and commits it.</summary>
    public class aaGraphicEditorForm : Form, IGraphicEditor
    {
        private const string ContentAttribute = "Content";
        private readonly TextBox editor = new TextBox { Multiline = true, Dock = DockStyle.Fill, ScrollBars = ScrollBars.Both };
        private readonly aaServiceProvider services = new aaServiceProvider();
        private IGraphicEditorSite site;
        private bool dirty;

        public aaGraphicEditorForm()
        {
            var toolbarPanel = new Panel { Name = "m_toolbarPanel", Dock = DockStyle.Top, Height = 28 };
            var toolBar = new aaCommandToolBar { Name = "m_tbarTop", Width = 0 };
            foreach (var type in new[] { aaCommandType.SaveAndClose, aaCommandType.POP_UP_TABLE_ANIMATION_WIN, aaCommandType.SWITCH_TO_XML_NAMING_RULE })
            {
                toolBar.Buttons.Add(new aaCommandToolBarButton(this.CommandManager.GetCommand(type), new Rectangle(toolBar.Width, 0, 24, 24)));
                toolBar.Width += 24;
            }

            toolbarPanel.Controls.Add(toolBar);
            toolbarPanel.Controls.Add(new aaCommandToolBar { Name = "m_tbarTop2", Left = toolBar.Width, Width = 48 });
            toolbarPanel.Controls.Add(new ComboBox { Name = "m_zoomPercentCombo", Left = toolBar.Width + 48, Width = 60 });
            toolbarPanel.Controls.Add(new Panel { Name = "m_toolBarShadePanelTop", Left = toolBar.Width + 108, Width = 8 });

            var edit = new aaCommandMenuItem("&Edit", null);
            edit.MenuItems.Add(new aaCommandMenuItem("Animation", this.CommandManager.GetCommand(aaCommandType.MENU_ANIMATION)));
            edit.MenuItems.Add(new aaCommandMenuItem("Switch to XML naming", this.CommandManager.GetCommand(aaCommandType.MENU_SWITCH_TO_XML_NAMING_RULE)));
            var help = new aaCommandMenuItem("&Help", null);
            help.MenuItems.Add(new aaCommandMenuItem("Graphic Editor Help", this.CommandManager.GetCommand(aaCommandType.MENU_LEAD_GRAPHIC_EDITOR_HELP)));
            this.CommandMainMenu.MenuItems.Add(edit);
            this.CommandMainMenu.MenuItems.Add(help);

            this.Controls.Add(this.editor);
            this.Controls.Add(toolbarPanel);
            this.editor.TextChanged += (s, e) => this.SetDirty(true);
            this.RootContainer.Changed += (s, e) => this.SetDirty(true);
            this.KeyPreview = true;
            this.KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.F1)
                {
                    this.ExecuteCommand(aaCommandType.MENU_LEAD_GRAPHIC_EDITOR_HELP);
                }
            };
        }

        public aaEditorFormLaunchPoint EditorFormLaunchPoint { get; set; }

        public object Services => this.services;

        public aaCommandManager CommandManager { get; } = new aaCommandManager();

        public aaCommandMainMenu CommandMainMenu { get; } = new aaCommandMainMenu();

        public aaGraphicContainer RootContainer { get; } = new aaGraphicContainer();

        public bool IsDirty => this.dirty;

        /// <summary>Reads the graphic's content from the site; the registered services must be in place before.</summary>
        public void Initialize(string galaxyName, Enum graphicType, IGraphicEditorSite site)
        {
            this.site = site;
            this.editor.Text = site.GetAttribute(ContentAttribute, string.Empty) as string ?? string.Empty;
            this.editor.ReadOnly = site.ReadOnly;
            this.dirty = false;
        }

        /// <summary>Hands the edited content to the site (before it commits).</summary>
        public DialogResult Save(bool prompt)
        {
            this.site.SetAttribute(ContentAttribute, string.Empty, this.editor.Text);
            return DialogResult.OK;
        }

        public void ClearEditorDirtyState()
        {
            this.SetDirty(false);
        }

        public void ExecuteCommand(aaCommandType type)
        {
            if (type == aaCommandType.SaveAndClose)
            {
                if (this.site.CommitChanges(this) == DialogResult.OK)
                {
                    this.Close();
                }

                return;
            }

            this.CommandManager.GetCommand(type).OnCommand?.Invoke(this, EventArgs.Empty);
        }

        private void SetDirty(bool value)
        {
            if (this.dirty != value)
            {
                this.dirty = value;
                this.OnTextChanged(EventArgs.Empty);
            }
        }
    }
}
