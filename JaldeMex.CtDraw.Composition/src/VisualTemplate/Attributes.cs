/*
 * Defines string constants for XML attribute names, grouped into three classes by the kind of
 * element that carries them; the classes hold no state or behaviour beyond these values.
 */
namespace JaldeMex.CtDraw.Composition.VisualTemplate
{
    class CompositionAttributes
    {
        /// <summary>
        /// Several groups share the text Id, so the same attribute name can appear on different
        /// element kinds.
        /// </summary>
        public const string CompositionId = "Id";
        public const string Hotspot = "Hotspot";
        public const string Margin = "Margin";
        public const string VisibleWhen = "VisibleWhen";
        public const string ItemId = "ItemId";
        public const string AnimationName = "AnimationName";
        public const string HorizontalAlignment = "HorizontalAlignment";
        public const string VerticalAlignment = "VerticalAlignment";
        public const string ZIndex = "ZIndex";
        public const string Layout = "Layout";
        public const string CreateGroup = "CreateGroup";
        /// <summary>
        /// The member names differ from the attribute text: BindingName stands for the attribute
        /// Name and BindingTarget for TemplateParameter.
        /// </summary>
        public const string BindingName = "Name";
        public const string BindingTarget = "TemplateParameter";
    }

    public class ContentItemAttributes
    {
        public const string Id = "Id";
        public const string Type = "Type";
        public const string Project = "Project";
        public const string Library = "Library";
        public const string Item = "Item";
        public const string Anchor = "Anchor";
    }

    public class VisualTemplateAttributes
    {
        public const string Name = "Name";
        public const string Thumbnail = "Thumbnail";
        public const string Guid = "Guid";
    }
}
