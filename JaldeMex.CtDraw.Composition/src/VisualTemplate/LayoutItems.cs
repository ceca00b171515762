/*
 * Holds the laid-out items of a built composition: placed genies or symbols, and the containers
 * that nest other items. Each wraps an alarm indicator host and records the layout that host last
 * resolved, so AlarmIndicator reflects the most recent TryGetAlarmIndicatorConfiguration call and
 * is null before the first one. Accept hands each item to the matching visitor method. A content
 * item's position is not stored; it is measured on demand through the presentation request queue.
 */
namespace JaldeMex.CtDraw.Composition.VisualTemplate
{
    using System.Collections.Generic;
    using System.Threading;
    using System.Windows;
    using System.Windows.Controls;
    using JaldeMex.Common.RequestQueue;
    using JaldeMex.CtDraw.Composition.Model;
    using JaldeMex.CtDraw.Composition.Visitor;

    /// <summary>A placed genie or symbol of a composition; its position is read from its laid-out placeholder control.</summary>
    internal sealed class Content : IContent, IAlarmIndicatorConfigurationHost
    {
        /// <summary>
        /// Does the actual resolving; this item only keeps what the host returns.
        /// </summary>
        private readonly IAlarmIndicatorConfigurationHost alarmIndicatorConfigurationHost;
        /// <summary>
        /// The element that positions are measured against; Position translates the control's
        /// origin (0, 0) into this element's coordinates.
        /// </summary>
        private readonly FrameworkElement translationReference;
        private readonly Control control;
        /// <summary>
        /// Position runs TranslatePoint through this queue and blocks until it has a result, with
        /// no cancellation, instead of touching the control directly.
        /// </summary>
        private readonly IRequestQueue presentationRequestQueue;

        public Content(
            ContentDefinition definition,
            string animationName,
            int zIndex,
            IAlarmIndicatorConfigurationHost alarmIndicatorConfigurationHost,
            FrameworkElement translationReference,
            Control control,
            IRequestQueue presentationRequestQueue)
        {
            this.Definition = definition;
            this.AnimationName = animationName;
            this.ZIndex = zIndex;
            this.alarmIndicatorConfigurationHost = alarmIndicatorConfigurationHost;
            this.translationReference = translationReference;
            this.control = control;
            this.presentationRequestQueue = presentationRequestQueue;
        }

        public string AnimationName { get; private set; }

        public int ZIndex { get; private set; }

        /// <summary>The top-left corner of the item relative to the composition's root panel.</summary>
        public Point Position => this.presentationRequestQueue.QueueRequestAndWait(
            () => this.control.TranslatePoint(new Point(0, 0), this.translationReference), CancellationToken.None);

        public ContentDefinition Definition { get; private set; }

        /// <summary>
        /// Not set by the constructor, so it stays null until a caller assigns it.
        /// </summary>
        public IReadOnlyDictionary<string, string> ParameterBindings { get; set; }

        public AlarmIndicatorLayout AlarmIndicator { get; private set; }

        /// <summary>
        /// Forwards to the wrapped host and stores its out value in AlarmIndicator. The stored
        /// value is overwritten even when the result is false, so an earlier layout does not
        /// linger.
        /// </summary>
        public bool TryGetAlarmIndicatorConfiguration(IReadOnlyDictionary<string, object> userInput, out AlarmIndicatorLayout visibleAlarmIndicator)
        {
            bool result = this.alarmIndicatorConfigurationHost.TryGetAlarmIndicatorConfiguration(userInput, out visibleAlarmIndicator);
            this.AlarmIndicator = visibleAlarmIndicator;
            return result;
        }

        /// <summary>
        /// Double dispatch: VisitContent receives this item already typed as Content, so a visitor
        /// needs no type tests.
        /// </summary>
        public void Accept(LayoutItemVisitor visitor)
        {
            visitor.VisitContent(this);
        }
    }

    /// <summary>A container of a composition; a Torleren group when it animates or carries an alarm indicator.</summary>
    internal sealed class Group : IGroup, IAlarmIndicatorConfigurationHost
    {
        private readonly IAlarmIndicatorConfigurationHost alarmIndicatorConfigurationHost;

        /// <summary>
        /// isTorlerenGroup is taken as given; nothing here derives it from animationName or the
        /// host.
        /// </summary>
        public Group(string animationName, int zIndex, bool isTorlerenGroup, IAlarmIndicatorConfigurationHost alarmIndicatorConfigurationHost)
        {
            this.AnimationName = animationName;
            this.ZIndex = zIndex;
            this.IsTorlerenGroup = isTorlerenGroup;
            this.alarmIndicatorConfigurationHost = alarmIndicatorConfigurationHost;
            // Starts empty and is exposed as a mutable IList, so callers add the nested items
            // after construction.
            this.Children = new List<IItem>();
        }

        public string AnimationName { get; private set; }

        public int ZIndex { get; private set; }

        public IList<IItem> Children { get; private set; }

        public bool IsTorlerenGroup { get; private set; }

        public AlarmIndicatorLayout AlarmIndicator { get; private set; }

        /// <summary>
        /// Same caching as Content: AlarmIndicator always holds the result of the last call, null
        /// included.
        /// </summary>
        public bool TryGetAlarmIndicatorConfiguration(IReadOnlyDictionary<string, object> userInput, out AlarmIndicatorLayout visibleAlarmIndicator)
        {
            bool result = this.alarmIndicatorConfigurationHost.TryGetAlarmIndicatorConfiguration(userInput, out visibleAlarmIndicator);
            this.AlarmIndicator = visibleAlarmIndicator;
            return result;
        }

        /// <summary>
        /// Lets a visitor's VisitGroup receive this item typed, where it can walk Children itself.
        /// </summary>
        public void Accept(LayoutItemVisitor visitor)
        {
            visitor.VisitGroup(this);
        }
    }
}
