namespace JaldeMex.CtDraw.Composition.Model
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using JaldeMex.CtDraw.Composition.VisualTemplate;

    /// <summary>A content item of a template (ContentItems/Item): a genie or symbol in a project's library.</summary>
    public sealed class ContentDefinition : ICtLibraryItemReference
    {
        public ContentDefinition(int id, ContentType type, string project, string library, string item, AnchorPosition anchor)
        {
            this.Id = id;
            this.Type = type;
            this.Project = project;
            this.Library = library;
            this.Item = item;
            this.Anchor = anchor;
            this.Parameters = new List<string>();
        }

        public int Id { get; private set; }

        public ContentType Type { get; private set; }

        public string Project { get; private set; }

        public string Library { get; private set; }

        public string Item { get; private set; }

        public AnchorPosition Anchor { get; private set; }

        /// <summary>The library item's version, from the editor.</summary>
        public Guid Version { get; set; }

        /// <summary>The item's parameter names, from the editor.</summary>
        public ICollection<string> Parameters { get; set; }

        /// <summary>The initial size of the item's placeholder, until the editor reports its real size.</summary>
        public Size Size { get; set; }

        public override string ToString() => this.Project + "." + this.Library + "." + this.Item;
    }

    /// <summary>Which template parameter names the equipment an alarm indicator follows.</summary>
    public sealed class EquipmentLinkDefinition
    {
        public EquipmentLinkDefinition(string templateParameterName)
            : this(templateParameterName, false, EquipmentHierarchyType.EquipmentOnly)
        {
        }

        public EquipmentLinkDefinition(string templateParameterName, bool includeEquipmentReference, EquipmentHierarchyType hierarchy)
        {
            this.TemplateParameterName = templateParameterName;
            this.IncludeEquipmentReference = includeEquipmentReference;
            this.Hierarchy = hierarchy;
        }

        public string TemplateParameterName { get; private set; }

        public bool IncludeEquipmentReference { get; private set; }

        public EquipmentHierarchyType Hierarchy { get; private set; }
    }

    /// <summary>The border an alarm indicator draws: width, padding (pixels), inside or outside the item, frame colour (0xRRGGBB).</summary>
    public sealed class BorderStyleDefinition
    {
        /// <summary>The standard border used when a template names none.</summary>
        public static readonly BorderStyleDefinition Default = new BorderStyleDefinition(2, 1, false, 0xBFBFBF);

        public BorderStyleDefinition(int width, int padding, bool isInside, int frameColor)
        {
            this.Width = width;
            this.Padding = padding;
            this.IsInside = isInside;
            this.FrameColor = frameColor;
        }

        public int Width { get; private set; }

        public int Padding { get; private set; }

        public bool IsInside { get; private set; }

        public int FrameColor { get; private set; }
    }

    /// <summary>An alarm indicator as resolved for one set of parameter values; the editor draws it around the item.</summary>
    public sealed class AlarmIndicatorLayout
    {
        public AlarmIndicatorLayout(string equipment, EquipmentLinkDefinition equipmentLink, BorderStyleDefinition borderStyle, AlarmFlagStyle flagStyle)
        {
            this.Equipment = equipment;
            this.IncludeEquipmentReference = equipmentLink.IncludeEquipmentReference;
            this.Hierarchy = equipmentLink.Hierarchy;
            this.Width = borderStyle.Width;
            this.Padding = borderStyle.Padding;
            this.IsInside = borderStyle.IsInside;
            this.FrameColor = borderStyle.FrameColor;
            this.FlagStyle = flagStyle;
        }

        /// <summary>The equipment name, the value of the linked template parameter.</summary>
        public string Equipment { get; private set; }

        public bool IncludeEquipmentReference { get; private set; }

        public EquipmentHierarchyType Hierarchy { get; private set; }

        public int Width { get; private set; }

        public int Padding { get; private set; }

        public bool IsInside { get; private set; }

        public int FrameColor { get; private set; }

        public AlarmFlagStyle FlagStyle { get; private set; }
    }

    /// <summary>Resolves a parsed alarm indicator configuration for given parameter values.</summary>
    internal sealed class AlarmIndicatorConfigurationHost : IAlarmIndicatorConfigurationHost
    {
        private readonly AlarmIndicatorConfiguration configuration;

        public AlarmIndicatorConfigurationHost(AlarmIndicatorConfiguration configuration)
        {
            this.configuration = configuration;
        }

        public bool TryGetAlarmIndicatorConfiguration(IReadOnlyDictionary<string, object> userInput, out AlarmIndicatorLayout visibleAlarmIndicator)
        {
            visibleAlarmIndicator = null;
            if (!this.configuration.VisibleWhen(userInput))
            {
                return false;
            }

            EquipmentLinkDefinition equipmentLink = this.configuration.EquipmentLink;
            userInput.TryGetValue(equipmentLink.TemplateParameterName, out object equipment);
            visibleAlarmIndicator = new AlarmIndicatorLayout(
                equipment == null ? string.Empty : TypedValueHandler.ToInvariantString(equipment),
                equipmentLink,
                this.configuration.BorderStyle ?? BorderStyleDefinition.Default,
                this.configuration.AlarmFlagStyle.GetValue(userInput));
            return true;
        }
    }

    /// <summary>The host of an item that has no alarm indicator.</summary>
    internal sealed class MissingAlarmIndicatorConfigurationHost : IAlarmIndicatorConfigurationHost
    {
        public bool TryGetAlarmIndicatorConfiguration(IReadOnlyDictionary<string, object> userInput, out AlarmIndicatorLayout visibleAlarmIndicator)
        {
            visibleAlarmIndicator = null;
            return false;
        }
    }

    /// <summary>The items of a built composition and the parameter values it was built with.</summary>
    public sealed class Layout : ILayout
    {
        public Layout(IEnumerable<IItem> items, IReadOnlyDictionary<string, object> parameters)
        {
            this.Items = items.ToList();
            this.Parameters = parameters;
        }

        public IEnumerable<IItem> Items { get; private set; }

        public IReadOnlyDictionary<string, object> Parameters { get; private set; }
    }

    /// <summary>One composition of a template (Compositions/Composition): chosen when its prerequisite holds, laid out in its root panel.</summary>
    public sealed class Composition
    {
        // Held untyped so that the model loads where there is no WPF (only the layout code reads the panel).
        private readonly object rootPanel;

        internal Composition(Point hotspot, Guid id, Func<IReadOnlyDictionary<string, object>, bool> prerequisite, Panel rootPanel)
        {
            this.Hotspot = hotspot;
            this.Id = id;
            this.Prerequisite = prerequisite;
            this.rootPanel = rootPanel;
        }

        public Point Hotspot { get; private set; }

        public Guid Id { get; private set; }

        public Func<IReadOnlyDictionary<string, object>, bool> Prerequisite { get; private set; }

        internal Panel RootPanel => (Panel)this.rootPanel;

        /// <summary>The layout of the last build.</summary>
        public ILayout Layout { get; internal set; }
    }
}
