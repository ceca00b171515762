/*
 * Turns an XML list of compositions into ready-built WPF panel trees, then fills in one of them
 * for a given set of parameter values. The constructor parses every composition at once. While it
 * does so it records, in dictionaries, how each control or panel maps to its item, its visibility
 * condition, its conditional margin and its parameter bindings. BuildComposition takes the first
 * composition whose prerequisite holds and pushes parameter bindings to every Content. It then
 * fetches real content sizes and applies visibility and alarm-indicator margins bottom-up. Finally
 * it reads back the visible items in ZIndex order and measures and arranges the root panel. All UI
 * work runs inside the presentation request queue, and exceptions caught there are rethrown to the
 * caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Xml.Linq;
using JaldeMex.Common.RequestQueue;
using JaldeMex.CtDraw.Composition.Model;
using JaldeMex.CtDraw.Composition.Model.CtLibraryInfoRequests;

namespace JaldeMex.CtDraw.Composition.VisualTemplate
{
    /// <summary>
    /// One instance keeps the same panels and controls for every build. Each BuildComposition call
    /// therefore overwrites the sizes, margins, visibilities, bindings and group children left by
    /// the previous call rather than creating new ones.
    /// </summary>
    internal class CompositionBuilder : ICompositionBuilder
    {
        #region Static Fields
        /// <summary>
        /// Exactly one character from the first class must come first, followed by up to 31
        /// characters from a class that adds digits and underscore, so 1 to 32 characters in all.
        /// For example "Blink_2" matches, while "2Blink" and the empty string do not.
        /// </summary>
        private static readonly Regex animationNameRegex =
            new Regex("^[A-Z|a-z]{1}?[A-Z|a-z|0-9|_]{0,31}$", RegexOptions.Compiled);

        /// <summary>
        /// Used as the condition whenever a composition has no Prerequisite or an element has no
        /// VisibleWhen, so such items are always selected or shown.
        /// </summary>
        private static readonly Func<IReadOnlyDictionary<string, object>, bool> alwaysTrueFunc =
            inputs => true;

        /// <summary>
        /// Serves both as the default hotspot when Layout has no Hotspot attribute and as the
        /// origin of the final Arrange rectangle.
        /// </summary>
        private static readonly Point zeroPoint = new Point(0, 0);
        /// <summary>
        /// Margin used when a layout node has no Margin attribute; triggers can still override it
        /// per parameter set.
        /// </summary>
        private static readonly Thickness zeroMargin = new Thickness(0, 0, 0, 0);
        /// <summary>
        /// Only children with these local names are parsed as layout items. Siblings such as
        /// Triggers, Parameters, VisibleWhen or AlarmIndicator are skipped by IsLayoutNode.
        /// </summary>
        private static readonly string[] layoutNodes = { "Content", "Container" };
        #endregion

        #region Fields
        /// <summary>
        /// Named conditions that When and VisibleWhen attributes refer to by name; an unknown name
        /// raises a VisualTemplateException during parsing.
        /// </summary>
        private readonly IReadOnlyDictionary<string, Func<IReadOnlyDictionary<string, object>, bool>> globalConditions;
        private readonly IReadOnlyDictionary<string, ParameterDefinition> parameters;
        /// <summary>
        /// Named equipment links and border styles that an AlarmIndicator can reference by
        /// attribute. One declared instance is returned to every indicator that names it.
        /// </summary>
        private readonly AlarmIndicatorForwardDeclarations alarmIndicatorForwardDeclarations;
        /// <summary>
        /// Keyed by the integer ItemId attribute of a Content node; each definition supplies the
        /// initial control size and the allowed parameter names.
        /// </summary>
        private readonly IReadOnlyDictionary<int, ContentDefinition> contentDefinitions;
        /// <summary>
        /// Queried during builds for real content sizes and for alarm-indicator margin expansions.
        /// </summary>
        private readonly ICtLibraryInfo ctLibraryInfo;
        /// <summary>
        /// Every parse and every BuildComposition runs its body through this queue and blocks until
        /// it completes.
        /// </summary>
        private readonly IRequestQueue presentationRequestQueue;

        // Maintain a "bookkeeping" structure that maps UI elements back to their enclosing IItems,
        // as this is the only way to preserve context within the abstraction of UI elements.
        private readonly Dictionary<FrameworkElement, ConditionalProperty<Thickness>> uiToOriginalMargin =
            new Dictionary<FrameworkElement, ConditionalProperty<Thickness>>();
        /// <summary>
        /// Holds an entry for each Content control and each Container panel; the root StackPanel of
        /// a composition has no entry, so lookups start at its children.
        /// </summary>
        private readonly Dictionary<FrameworkElement, IItem> uiToItems = new Dictionary<FrameworkElement, IItem>();
        /// <summary>
        /// Every Content control and Container panel receives an entry during parsing, either a
        /// parsed condition or alwaysTrueFunc.
        /// </summary>
        private readonly Dictionary<FrameworkElement, Func<IReadOnlyDictionary<string, object>, bool>> uiToConditions =
            new Dictionary<FrameworkElement, Func<IReadOnlyDictionary<string, object>, bool>>();
        /// <summary>
        /// For each Content, maps a content parameter name to a function that renders the bound
        /// template parameter as a string at build time.
        /// </summary>
        private readonly Dictionary<IContent, Dictionary<string, Func<IReadOnlyDictionary<string, object>, string>>> contentToBindings =
            new Dictionary<IContent, Dictionary<string, Func<IReadOnlyDictionary<string, object>, string>>>();
        /// <summary>
        /// Lets CheckContentSize write the measured size of each Content back onto its placeholder
        /// control.
        /// </summary>
        private readonly Dictionary<IContent, Control> contentToUi = new Dictionary<IContent, Control>();
        /// <summary>
        /// Records the panel created for each Group during ParseContainer.
        /// </summary>
        private readonly Dictionary<IGroup, Panel> groupToUi = new Dictionary<IGroup, Panel>();

        /// <summary>
        /// Refilled by each CheckContentSize call; a non-empty list makes BuildComposition throw
        /// instead of laying out.
        /// </summary>
        private readonly List<IContent> badContents = new List<IContent>();
        /// <summary>
        /// Kept in document order, and the order matters: the first composition whose prerequisite
        /// holds wins in both BuildComposition and TryGetCompositionId.
        /// </summary>
        private readonly List<Model.Composition> compositions = new List<Model.Composition>();
        #endregion

        #region Constructors
        /// <summary>
        /// Parsing happens entirely here, so any syntax problem in the template surfaces as a
        /// VisualTemplateException from construction.
        /// </summary>
        public CompositionBuilder(
            XElement compositionsElement,
            IReadOnlyDictionary<string, Func<IReadOnlyDictionary<string, object>, bool>> globalConditions,
            IReadOnlyDictionary<string, ParameterDefinition> parameters,
            AlarmIndicatorForwardDeclarations alarmIndicatorForwardDeclarations,
            IReadOnlyDictionary<int, ContentDefinition> contentDefinitions,
            ICtLibraryInfo ctLibraryInfo,
            IRequestQueue presentationRequestQueue)
        {
            this.parameters = parameters;
            this.alarmIndicatorForwardDeclarations = alarmIndicatorForwardDeclarations;
            this.globalConditions = globalConditions;
            this.contentDefinitions = contentDefinitions;
            this.ctLibraryInfo = ctLibraryInfo;
            this.presentationRequestQueue = presentationRequestQueue;

            // The queued delegate cannot throw to this thread directly. A VisualTemplateException
            // is therefore stored here and rethrown once the queue call returns; other exception
            // types are not caught by this handler.
            VisualTemplateException exception = null;
            this.presentationRequestQueue.QueueRequestAndWait(
                () =>
                {
                    try
                    {
                        // Each child of the compositions element is one composition, taken in
                        // document order, which becomes its priority order.
                        foreach (XElement compositionElement in compositionsElement.Elements())
                        {
                            // Only the first child element of Prerequisite is parsed as the
                            // condition, and any further children are ignored.
                            XElement preReqElement = compositionElement.Element("Prerequisite");
                            Func<IReadOnlyDictionary<string, object>, bool> prerequisite = preReqElement == null
                                ? alwaysTrueFunc
                                : ConditionElementParser.ParseCondition(preReqElement.Elements().First(), globalConditions, parameters);


                            // Id and Layout are required. Id must also be a GUID string, since
                            // Guid.Parse reads it when the composition is created below.
                            string id = compositionElement.Attribute("Id").Value;
                            XElement layoutElement = compositionElement.Element("Layout");
                            XAttribute hotspotAttr = layoutElement.Attribute("Hotspot");
                            // Hotspot is read as "x,y", e.g. "12,4.5" gives Point(12, 4.5); it
                            // defaults to the origin when absent.
                            Point hotspot = hotspotAttr == null ? zeroPoint : ReadHotspot(hotspotAttr.Value);

                            // The root stacks top-level layout nodes vertically from the top-left.
                            // It is not registered in any map, so visibility and layout handling
                            // begin at its children.
                            Panel rootPanel = new StackPanel
                            {
                                Orientation = Orientation.Vertical,
                                HorizontalAlignment = HorizontalAlignment.Left,
                                VerticalAlignment = VerticalAlignment.Top
                            };
                            // Non-layout children of Layout are ignored by the filter.
                            foreach (XElement childElement in layoutElement.Elements().Where(IsLayoutNode))
                            {
                                // The root panel is passed as the translation reference.
                                // ParseContainer passes it down unchanged, so every Content at any
                                // depth shares this same reference.
                                rootPanel.Children.Add(ParseLayoutNode(childElement, rootPanel));
                            }
                            // A malformed Id throws a FormatException here, which the catch above
                            // does not capture.
                            compositions.Add(new Model.Composition(hotspot, Guid.Parse(id), prerequisite, rootPanel));
                        }
                    }
                    catch (VisualTemplateException e)
                    {
                        exception = e;
                    }
                }, CancellationToken.None);

            // Rethrown after the queue call so the caller sees the parse failure from the
            // constructor.
            if (exception != null)
            {
                throw exception;
            }
        }
        #endregion

        #region Properties
        #endregion

        #region Methods

        #region Interface implementations
        /// <summary>
        /// Returns null when no composition's prerequisite holds; in that case no bindings, sizes
        /// or margins are touched. Only CompositionException is captured from the queued work and
        /// rethrown here.
        /// </summary>
        public Model.Composition BuildComposition(
            IReadOnlyDictionary<string, object> parameterInputs)
        {
            // Both values are written inside the queued delegate and read after
            // QueueRequestAndWait returns.
            Model.Composition composition = null;
            Exception exception = null;

            presentationRequestQueue.QueueRequestAndWait(() =>
            {
                try
                {
                    // Apply the input parameters to our tree of behaviours and find the first composition whose
                    // prerequisite resolves to true. NB we need to adapt the input parameters first, as in some
                    // circumstances some of the required input parameters are returned as strings (e.g. from legacy
                    // .NET proxies).
                    IReadOnlyDictionary<string, object> adaptedParameterInputs =
                        parameters.Values.AdaptParameterInputs(parameterInputs);

                    // Groups are refilled by GetPanelLayout on every build. Clearing them first
                    // stops the children from a previous build from piling up alongside the new
                    // ones.
                    ResetGroups();
                    // The same selection rule as TryGetCompositionId, applied to the adapted
                    // inputs.
                    composition = compositions.FirstOrDefault(c => c.Prerequisite(adaptedParameterInputs));

                    // All later steps operate on the panels of the selected composition, except
                    // the binding and size passes, which cover every Content.
                    if (composition != null)
                    {
                        // Set parameter bindings
                        foreach (IContent content in contentToBindings.Keys)
                        {
                            // Bindings are evaluated for every Content in every composition, not
                            // only the selected one. A binding whose template parameter is absent
                            // from the adapted inputs fails at this point.
                            content.ParameterBindings = contentToBindings[content].ToDictionary(
                                kvp => kvp.Key,
                                kvp => kvp.Value(adaptedParameterInputs));
                        }

                        // Apply these parameter inputs to the composition by setting bindings on Content
                        // elements. This will generate a sequence of requests to find out the real size
                        // of each Content element.

                        // NB: the parameters are adapted as part of this process
                        CheckContentSize(adaptedParameterInputs);

                        // Any content whose size request failed stops the build before visibility
                        // or layout are computed.
                        if (badContents.Count != 0)
                        {
                            // Distinct collapses Contents that share one definition, so each
                            // failing definition appears once, formatted as Project.Library.Item.
                            IEnumerable<ContentDefinition> definitions = badContents.Select(content => content.Definition).Distinct();
                            throw new CompositionException(
                                string.Format(
                                    Resources.ErrorMessage_FailedToReadContentItemSize,
                                    string.Join(", ", definitions.Select(definition => definition.Project + "." + definition.Library + "." + definition.Item)),
                                    '\n'));
                        }

                        // Check whether each element should be visible (our approach here is much better
                        // than Silverlight/Avalonia triggers) and set margins which are impacted by the
                        // AlarmIndicator's presence
                        foreach (FrameworkElement uiElement in composition.RootPanel.Children.OfType<FrameworkElement>())
                        {
                            // Only the root's children are visited because the root itself has no
                            // visibility condition or margin entry; each call recurses into nested
                            // panels.
                            CheckVisibilityAndMargin(uiElement, adaptedParameterInputs);
                        }

                        // Now we have assigned the margins and visibilities appropriately, readout the actual
                        // composition layout.
                        composition.Layout = new Layout(GetPanelLayout(composition.RootPanel), adaptedParameterInputs);

                        // Now invalidate the measure of the composition to recompute the new layout
                        composition.RootPanel.InvalidateMeasure();
                        // Measuring against an effectively unbounded size lets the panel report
                        // its natural size, which is then used as the arrange extent.
                        composition.RootPanel.Measure(new Size(double.MaxValue, double.MaxValue));

                        // Also invalidate its arrange and arrange it to ensure that size-changes happening because
                        // of alarm indicator changes have revalidated all of the layout.
                        composition.RootPanel.InvalidateArrange();
                        // Arranging at the origin with the desired size makes the new margins and
                        // visibilities take effect in the final layout.
                        composition.RootPanel.Arrange(new Rect(zeroPoint, composition.RootPanel.DesiredSize));
                    }
                }
                catch (CompositionException e)
                {
                    // A CompositionException thrown anywhere in the build, including the
                    // alarm-indicator expansion check, is handed back to the calling thread
                    // through this variable.
                    exception = e;
                }
            }, CancellationToken.None);

            if (exception != null)
            {
                throw exception;
            }

            // Null here means no prerequisite matched.
            return composition;
        }

        /// <summary>
        /// Evaluates only prerequisites, without the request queue or any UI work, so it can tell
        /// which composition would be chosen without building it.
        /// </summary>
        public bool TryGetCompositionId(
            IReadOnlyDictionary<string, object> parameterInputs,
            out Guid compositionId)
        {
            // Apply the input parameters to our tree of behaviours and find the first composition whose
            // prerequisite resolves to true. NB we need to adapt the input parameters first, as in some
            // circumstances some of the required input parameters are returned as strings (e.g. from legacy
            // .NET proxies).
            IReadOnlyDictionary<string, object> adaptedParameterInputs =
                parameters.Values.AdaptParameterInputs(parameterInputs);

            // First match in document order, e.g. if compositions A and B both accept the inputs,
            // A's Id is returned.
            Model.Composition composition = compositions.FirstOrDefault(c => c.Prerequisite(adaptedParameterInputs));

            if (composition == null)
            {
                // Guid.Empty with false signals that no composition accepts these inputs.
                compositionId = Guid.Empty;
                return false;
            }

            compositionId = composition.Id;
            return true;
        }
        #endregion

        #region Parsing
        /// <summary>
        /// Tests whether the animation name matches the allowed animation name pattern
        /// </summary>
        /// <param name="animationName">An animation name to be tested</param>
        /// <returns><code>true</code> iff the animation name is valid</returns>
        internal static bool IsAnimationNameValid(string animationName)
        {
            // The pattern is anchored at both ends, so the whole name must match, not just a
            // prefix.
            Match match = animationNameRegex.Match(animationName);
            return match.Success;
        }

        /// <summary>
        /// Tests whether the element has a name corresponding to a valid <c>LayoutNode</c>
        /// </summary>
        /// <param name="element">An element to be tested</param>
        /// <returns><code>true</code> iff the element is a valid layout node</returns>
        private static bool IsLayoutNode(XElement element) =>
            layoutNodes.Any(layoutNodeName => layoutNodeName == element.Name.LocalName);

        /// <summary>
        /// Expects "x,y". Only the first two comma-separated parts are read, and fewer than two
        /// parts throws.
        /// </summary>
        private static Point ReadHotspot(string hotspotExpression)
        {
            string[] components = hotspotExpression.Split(',');
            return new Point(double.Parse(components[0]), double.Parse(components[1]));
        }

        /// <summary>
        /// Components are taken in Thickness order: left, top, right, bottom. For example "1,2,3,4"
        /// gives Left 1, Top 2, Right 3, Bottom 4.
        /// </summary>
        private static Thickness ReadMargin(string marginExpression)
        {
            string[] components = marginExpression.Split(',');
            return new Thickness(
                double.Parse(components[0]),
                double.Parse(components[1]),
                double.Parse(components[2]),
                double.Parse(components[3]));
        }

        /// <summary>
        /// Enum.Parse here is case-sensitive, so values must match member names such as "Left"
        /// exactly. A missing attribute centres the element on that axis.
        /// </summary>
        private static void SetAlignment(XElement node, FrameworkElement uiElement)
        {
            XAttribute alignmentAttr = node.Attribute("HorizontalAlignment");
            if (alignmentAttr != null)
            {
                uiElement.HorizontalAlignment =
                    (HorizontalAlignment)Enum.Parse(typeof(HorizontalAlignment), alignmentAttr.Value);
            }
            else
            {
                uiElement.HorizontalAlignment = HorizontalAlignment.Center;
            }

            alignmentAttr = node.Attribute("VerticalAlignment");
            if (alignmentAttr != null)
            {
                uiElement.VerticalAlignment = (VerticalAlignment)Enum.Parse(typeof(VerticalAlignment), alignmentAttr.Value);
            }
            else
            {
                uiElement.VerticalAlignment = VerticalAlignment.Center;
            }
        }

        /// <summary>
        /// Translates the template's flag style into the location enum that the library expects in
        /// an extent-expansion request.
        /// </summary>
        private static AlarmIndicatorFlagLocation FlagStyleToFlagLocation(AlarmFlagStyle flagStyle)
        {
            switch (flagStyle)
            {
                case AlarmFlagStyle.Bottom:
                    return AlarmIndicatorFlagLocation.BOTTOM_CENTRE;
                case AlarmFlagStyle.BottomLeft:
                    return AlarmIndicatorFlagLocation.BOTTOM_LEFT;
                case AlarmFlagStyle.BottomRight:
                    return AlarmIndicatorFlagLocation.BOTTOM_RIGHT;
                case AlarmFlagStyle.Left:
                    return AlarmIndicatorFlagLocation.MIDDLE_LEFT;
                case AlarmFlagStyle.Right:
                    return AlarmIndicatorFlagLocation.MIDDLE_RIGHT;
                case AlarmFlagStyle.Top:
                    return AlarmIndicatorFlagLocation.TOP_CENTRE;
                case AlarmFlagStyle.TopRight:
                    return AlarmIndicatorFlagLocation.TOP_RIGHT;
                // Hidden and any value without its own case fall back to TOP_LEFT.
                // CheckVisibilityAndMargin only calls this for non-Hidden styles.
                case AlarmFlagStyle.Hidden:
                default:
                    return AlarmIndicatorFlagLocation.TOP_LEFT;
            }
        }
        #endregion

        #region Parsing - Properties
        /// <summary>
        /// Builds a value that depends on the parameters. The node's own attribute gives the
        /// fallback, and each trigger under Triggers that carries the same attribute adds a
        /// condition/value pair.
        /// </summary>
        private ConditionalProperty<TValue> ParseConditionalProperty<TValue>(
            XElement node,
            string attributeName,
            Func<string, TValue> parseValueFn,
            TValue defaultValue)
        {
            // With no attribute on the node, the caller's default becomes the fallback, e.g.
            // zeroMargin for Margin.
            TValue fallback = defaultValue;
            XAttribute defaultValueAttribute = node.Attribute(attributeName);
            if (defaultValueAttribute != null)
            {
                fallback = parseValueFn(defaultValueAttribute.Value);
            }
            ConditionalProperty<TValue> result = new ConditionalProperty<TValue>(fallback);

            XElement triggersElement = node.Element("Triggers");
            if (triggersElement != null)
            {
                foreach (XElement trigger in triggersElement.Elements())
                {
                    // Triggers without this attribute are skipped. One Triggers list can therefore
                    // hold triggers for different properties, such as Margin and FlagStyle, on the
                    // same node.
                    XAttribute valueAttribute = trigger.Attribute(attributeName);
                    if (valueAttribute != null)
                    {
                        TValue triggerValue = parseValueFn(valueAttribute.Value);
                        XAttribute whenAttribute = trigger.Attribute("When");
                        XElement whenElement = trigger.Element("When");

                        Func<IReadOnlyDictionary<string, object>, bool> triggerCondition;
                        // A When attribute takes precedence, so if a trigger has both forms, the
                        // When element is ignored.
                        if (whenAttribute != null)
                        {
                            string triggerName = whenAttribute.Value;
                            if (!globalConditions.TryGetValue(triggerName, out triggerCondition))
                            {
                                throw new VisualTemplateException(
                                    string.Format(Resources.ErrorMessage_InvalidGlobalConditionReference, triggerName),
                                    trigger,
                                    VisualTemplateErrorType.Syntax);
                            }
                        }
                        else if (whenElement != null)
                        {
                            // Only the first child of the When element forms the condition.
                            triggerCondition = ConditionElementParser.ParseCondition(
                                whenElement.Elements().First(), globalConditions, parameters);
                        }
                        else
                        {
                            throw new VisualTemplateException(Resources.ErrorMessage_WhenConditionMissingInTrigger,
                                trigger, VisualTemplateErrorType.Syntax);
                        }

                        // Conditional values are added in trigger document order.
                        result.AddConditionalValue(triggerCondition, triggerValue);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Every layout node gets a margin entry, even when it has no Margin attribute or triggers,
        /// because CheckVisibilityAndMargin looks it up unconditionally.
        /// </summary>
        private void SetMargin(XElement node, FrameworkElement uiElement)
        {
            ConditionalProperty<Thickness> margins = ParseConditionalProperty(
                node, "Margin", ReadMargin, zeroMargin);
            // The fallback is applied at once so the element has a margin before any build selects
            // a conditional value.
            uiElement.Margin = margins.FallbackValue;

            // The whole conditional property is kept, so each build can resolve the margin for its
            // own parameter inputs.
            uiToOriginalMargin[uiElement] = margins;
        }

        /// <summary>
        /// Resolution order is attribute first, then child element, then always visible. This
        /// method is also used for the VisibleWhen of an AlarmIndicator element.
        /// </summary>
        private Func<IReadOnlyDictionary<string, object>, bool> ReadVisibleWhenCondition(XElement node)
        {
            // First see if the rule is pointing at a forward-declared element in our set of global conditions
            XAttribute referenceNameAttribute = node.Attribute("VisibleWhen");
            if (referenceNameAttribute != null)
            {
                string triggerName = referenceNameAttribute.Value;
                Func<IReadOnlyDictionary<string, object>, bool> triggerCondition;
                if (!globalConditions.TryGetValue(triggerName, out triggerCondition))
                {
                    throw new VisualTemplateException(
                        string.Format(Resources.ErrorMessage_InvalidGlobalConditionReference, triggerName),
                        node,
                        VisualTemplateErrorType.Syntax);
                }
                return triggerCondition;
            }

            XElement whenElement = node.Element("VisibleWhen");
            if (whenElement != null)
            {
                // As with triggers, only the first child of VisibleWhen is parsed.
                return ConditionElementParser.ParseCondition(whenElement.Elements().First(), globalConditions, parameters);
            }

            // No VisibleWhen in either form means the condition never hides the element.
            return alwaysTrueFunc;
        }

        /// <summary>
        /// Dispatches on the node name; the result is added to the parent panel's children by the
        /// caller.
        /// </summary>
        private UIElement ParseLayoutNode(XElement node, FrameworkElement translationReference)
        {
            switch (node.Name.LocalName)
            {
                case "Container":
                    return ParseContainer(node, translationReference);
                case "Content":
                    return ParseContent(node, translationReference);
                default:
                    // Both callers filter with IsLayoutNode first, so this branch is not reached
                    // from them.
                    throw new InvalidOperationException("Invalid case - node is not Container or Content");
            }
        }

        /// <summary>
        /// Creates a fixed-size placeholder Control for one library content item and registers it
        /// in the bookkeeping maps. An ItemId that does not parse as an integer throws a
        /// FormatException, and an unknown one throws a VisualTemplateException.
        /// </summary>
        private UIElement ParseContent(XElement node, FrameworkElement translationReference)
        {
            int itemId = int.Parse(node.Attribute("ItemId").Value);
            if (!contentDefinitions.TryGetValue(itemId, out ContentDefinition contentDefinition))
            {
                throw new VisualTemplateException(
                    string.Format(Resources.ErrorMessage_InvalidItemId, itemId),
                    node,
                    VisualTemplateErrorType.Syntax);
            }

            // The definition's size is only the starting size; CheckContentSize replaces it with
            // the library-reported size on each build.
            Control contentControl = new Control {Width = contentDefinition.Size.Width, Height = contentDefinition.Size.Height};
            SetAlignment(node, contentControl);
            SetMargin(node, contentControl);

            // An empty name means no animation. When present, a name must satisfy the animation
            // name pattern.
            string animationName = string.Empty;
            XAttribute animationNameAttribute = node.Attribute("AnimationName");
            if (animationNameAttribute != null)
            {
                animationName = animationNameAttribute.Value;
                if (!IsAnimationNameValid(animationName))
                {
                    throw new VisualTemplateException(string.Format(
                        Resources.ErrorMessage_InvalidAnimationName, animationName, "\n"), node, VisualTemplateErrorType.Syntax);
                }
            }

            // -1 is the default ZIndex, so unnumbered items sort before any item given a ZIndex of
            // 0 or more.
            int zIndex = -1;
            XAttribute zIndexAttribute = node.Attribute("ZIndex");
            if (zIndexAttribute != null)
            {
                zIndex = int.Parse(zIndexAttribute.Value);
            }

            XElement alarmIndicatorElement = node.Element("AlarmIndicator");
            // Without an AlarmIndicator element, a placeholder host stands in for it.
            IAlarmIndicatorConfigurationHost alarmIndicatorConfigurationHost = alarmIndicatorElement == null
                ? (IAlarmIndicatorConfigurationHost)new MissingAlarmIndicatorConfigurationHost()
                : ParseAlarmIndicatorConfiguration(alarmIndicatorElement);

            // The content receives its placeholder control and the root translation reference
            // passed in by the caller.
            Content parsedContent = new Content(
                contentDefinition, animationName, zIndex, alarmIndicatorConfigurationHost, translationReference, contentControl, presentationRequestQueue);

            // Both directions are recorded: control to item for visibility and layout readback,
            // and item to control for size updates.
            uiToItems[contentControl] = parsedContent;
            contentToUi[parsedContent] = contentControl;

            // Must run after the Content exists, because the bindings dictionary is keyed by it.
            ParseContentParameterBindings(parsedContent, node);

            // Read last, so a node that fails earlier checks never gets a condition entry.
            uiToConditions[contentControl] = ReadVisibleWhenCondition(node);
            return contentControl;
        }

        /// <summary>
        /// Builds a panel for a Container, registers a Group for it, then parses its layout
        /// children recursively in document order.
        /// </summary>
        private UIElement ParseContainer(XElement node, FrameworkElement translationReference)
        {
            LayoutStrategy layoutStrategy = LayoutStrategy.StackedVertical;
            XAttribute layoutAttribute = node.Attribute("Layout");
            if (layoutAttribute != null)
            {
                // Layout must exactly name a LayoutStrategy member; StackedVertical is used when
                // the attribute is absent.
                layoutStrategy = (LayoutStrategy)Enum.Parse(typeof(LayoutStrategy), layoutAttribute.Value);
            }

            Panel panel;
            switch (layoutStrategy)
            {
                case LayoutStrategy.StackedVertical:
                    panel = new StackPanel { Orientation = Orientation.Vertical };
                    break;
                case LayoutStrategy.StackedHorizontal:
                    panel = new StackPanel { Orientation = Orientation.Horizontal };
                    break;
                // A Grid without rows or columns places all children in the same cell, so they are
                // drawn on top of one another.
                case LayoutStrategy.Overlaid:
                    panel = new Grid();
                    break;
                default:
                    throw new InvalidOperationException("Illegal case - Invalid layout");
            }
            SetAlignment(node, panel);
            SetMargin(node, panel);

            string animationName = string.Empty;
            XAttribute animationNameAttribute = node.Attribute("AnimationName");
            if (animationNameAttribute != null)
            {
                animationName = animationNameAttribute.Value;
                if (!IsAnimationNameValid(animationName))
                {
                    throw new VisualTemplateException(string.Format(
                        Resources.ErrorMessage_InvalidAnimationName, animationName, "\n"), node, VisualTemplateErrorType.Syntax);
                }
            }

            int zIndex = -1;
            XAttribute zIndexAttribute = node.Attribute("ZIndex");
            if (zIndexAttribute != null)
            {
                zIndex = int.Parse(zIndexAttribute.Value);
            }

            XElement alarmIndicatorElement = node.Element("AlarmIndicator");
            IAlarmIndicatorConfigurationHost alarmIndicatorConfigurationHost;
            if (alarmIndicatorElement == null)
            {
                alarmIndicatorConfigurationHost = new MissingAlarmIndicatorConfigurationHost();
            }
            else
            {
                alarmIndicatorConfigurationHost = ParseAlarmIndicatorConfiguration(alarmIndicatorElement);
            }

            // An explicit CreateGroup of Yes or No wins. Otherwise a group is implied by an
            // animation name or an AlarmIndicator element; for example, AnimationName="Spin" with
            // no CreateGroup yields Yes.
            YesNoOption shouldAnimate;
            XAttribute createGroupAttribute = node.Attribute("CreateGroup");
            if (createGroupAttribute != null)
            {
                shouldAnimate = (YesNoOption)Enum.Parse(typeof(YesNoOption), createGroupAttribute.Value);
            }
            else if ((animationName.Length > 0) || alarmIndicatorElement != null)
            {
                shouldAnimate = YesNoOption.Yes;
            }
            else
            {
                shouldAnimate = YesNoOption.No;
            }

            // A Group is created and registered even when shouldAnimate is No; the flag is passed
            // into the Group instead.
            Group createdGroup = new Group(animationName, zIndex, shouldAnimate == YesNoOption.Yes, alarmIndicatorConfigurationHost);

            // The panel is registered before its children are parsed, so every nested panel
            // already has its Group entry when GetPanelLayout casts it.
            uiToItems[panel] = createdGroup;
            groupToUi[createdGroup] = panel;

            uiToConditions[panel] = ReadVisibleWhenCondition(node);

            // The translation reference is passed on unchanged rather than replaced by this panel,
            // so nested contents keep the root reference.
            foreach (XElement childNode in node.Elements().Where(IsLayoutNode))
            {
                panel.Children.Add(ParseLayoutNode(childNode, translationReference));
            }

            return panel;
        }

        /// <summary>
        /// The equipment link is required and may throw; the border style and flag style have
        /// defaults. The visibility condition comes from the AlarmIndicator element itself,
        /// independent of the owning node's VisibleWhen.
        /// </summary>
        private IAlarmIndicatorConfigurationHost ParseAlarmIndicatorConfiguration(XElement alarmIndicatorElement)
        {
            // Start with obtaining details about the equipment link - we can (and sometimes must) use a forward declaration
            // for this information
            EquipmentLinkDefinition equipmentLink = ParseEquipmentLinkConfiguration(alarmIndicatorElement);

            // Obtain details about the border style - we can (and sometimes must) use a forward declaration here too
            BorderStyleDefinition borderStyle = ParseBorderStyleConfiguration(alarmIndicatorElement);

            // Obtain a map from load state conditionals to FlagStyles
            ConditionalProperty<AlarmFlagStyle> flagStyleProperty = ParseFlagStyleConfiguration(alarmIndicatorElement);

            // Compose the AlarmIndicatorConfiguration from the strategies above and wrap it in a host
            AlarmIndicatorConfiguration configuration = new AlarmIndicatorConfiguration(
                equipmentLink, borderStyle, flagStyleProperty, ReadVisibleWhenCondition(alarmIndicatorElement));
            // The host wraps the configuration so that layout code can ask whether an indicator
            // applies for given inputs.
            AlarmIndicatorConfigurationHost result = new AlarmIndicatorConfigurationHost(configuration);

            return result;
        }

        /// <summary>
        /// Resolves the equipment link from either an attribute reference or an inline element,
        /// never both; one of the two forms is required.
        /// </summary>
        private EquipmentLinkDefinition ParseEquipmentLinkConfiguration(XElement alarmIndicatorElement)
        {
            XAttribute equipmentLinkAttribute = alarmIndicatorElement.Attribute("EquipmentLink");
            XElement equipmentLinkElement = alarmIndicatorElement.Element("EquipmentLink");

            if (equipmentLinkAttribute != null)
            {
                // Can't be attribute and element
                if (equipmentLinkElement != null)
                {
                    // Defining the link both ways is rejected, even if either form alone would
                    // resolve.
                    throw new VisualTemplateException(
                        Resources.ErrorMessage_ConflictingEquipmentLinkDefinition,
                        alarmIndicatorElement, VisualTemplateErrorType.Syntax);
                }

                string equipmentLinkAttributeValue = equipmentLinkAttribute.Value;

                // First see if the EquipmentLink is a reference to a forward declaration - if so we have to reuse the same
                // instance for each AlarmIndicator that references it
                if (alarmIndicatorForwardDeclarations.EquipmentLinks.TryGetValue(
                    equipmentLinkAttributeValue,
                    out EquipmentLinkDefinition result))
                {
                    // Forward declarations are checked before parameters, so a name present in
                    // both resolves to the declared link.
                    return result;
                }

                // Perhaps it's a parameter reference?
                if (parameters.TryGetValue(equipmentLinkAttributeValue, out ParameterDefinition parameterDefinition))
                {
                    // For a parameter reference, a new link is built from the parameter's name on
                    // each call.
                    return new EquipmentLinkDefinition(parameterDefinition.Name);
                }

                // Fail if this was an attribute reference but it's unrecognised as either a forward declaration or a parameter
                throw new VisualTemplateException(
                    string.Format(Resources.ErrorMessage_InvalidEquipmentLinkReference, equipmentLinkAttributeValue),
                    alarmIndicatorElement, VisualTemplateErrorType.Syntax);
            }

            if (equipmentLinkElement != null)
            {
                // The inline EquipmentLink element is parsed independently on each call.
                return AlarmIndicatorConfigurationParser.ParseEquipmentLink(equipmentLinkElement);
            }

            // Having neither form is a syntax error, because every alarm indicator needs an
            // equipment link.
            throw new VisualTemplateException(
                Resources.ErrorMessage_MissingEquipmentLinkAttributeOrElement,
                alarmIndicatorElement, VisualTemplateErrorType.Syntax);
        }

        /// <summary>
        /// Same shape as the equipment link rules, except that an attribute can only name a forward
        /// declaration and having neither form falls back to the declared default.
        /// </summary>
        private BorderStyleDefinition ParseBorderStyleConfiguration(XElement alarmIndicatorElement)
        {
            // This is simpler than the equipment link case - if we can't find a reference to a forward declaration
            // we return a hardcoded fallback reference to a standard size.
            XAttribute declarationReferenceAttribute = alarmIndicatorElement.Attribute("BorderStyle");
            XElement borderStyleElement = alarmIndicatorElement.Element("BorderStyle");

            if (declarationReferenceAttribute != null)
            {
                string declarationReferenceAttributeValue = declarationReferenceAttribute.Value;

                // Can't be attribute and element
                if (borderStyleElement != null)
                {
                    // Attribute and element together are rejected before the reference is looked
                    // up.
                    throw new VisualTemplateException(
                        Resources.ErrorMessage_ConflictingBorderStyleDefinition,
                        alarmIndicatorElement, VisualTemplateErrorType.Syntax);
                }

                if (alarmIndicatorForwardDeclarations.BorderStyles.TryGetValue(declarationReferenceAttributeValue, out BorderStyleDefinition result))
                {
                    return result;
                }

                // Fail if this was an attribute reference but it's unrecognised as a forward declaration
                throw new VisualTemplateException(
                    string.Format(Resources.ErrorMessage_InvalidBorderStyleReference, declarationReferenceAttributeValue),
                    alarmIndicatorElement, VisualTemplateErrorType.Syntax);
            }

            if (borderStyleElement != null)
            {
                return AlarmIndicatorConfigurationParser.ParseBorderStyle(borderStyleElement);
            }

            // No attribute and no element yields the shared default border style.
            return alarmIndicatorForwardDeclarations.DefaultBorderStyle;
        }

        /// <summary>
        /// Flag style uses the conditional-property machinery, so Triggers can switch it per
        /// parameter set; it is Hidden when unspecified.
        /// </summary>
        private ConditionalProperty<AlarmFlagStyle> ParseFlagStyleConfiguration(XElement alarmIndicatorElement)
        {
            Func<string, AlarmFlagStyle> flagStyleParser = stringValue =>
            {
                // Parsing ignores case, and unknown text falls back to Hidden instead of failing;
                // for example "topright" gives TopRight and "Sideways" gives Hidden.
                if (!Enum.TryParse(stringValue, true, out AlarmFlagStyle parsedValue))
                {
                    parsedValue = AlarmFlagStyle.Hidden;
                }
                return parsedValue;
            };
            return ParseConditionalProperty(
                alarmIndicatorElement, "FlagStyle", flagStyleParser, AlarmFlagStyle.Hidden);
        }

        /// <summary>
        /// Validates each Parameters child against the content's definition and the template's
        /// parameters, then stores a deferred string conversion for it.
        /// </summary>
        private void ParseContentParameterBindings(Content content, XElement contentNode)
        {
            Dictionary<string, Func<IReadOnlyDictionary<string, object>, string>> bindings =
                new Dictionary<string, Func<IReadOnlyDictionary<string, object>, string>>();

            // The entry is created before any validation, so every Content has a bindings
            // dictionary, which stays empty when there is no Parameters element.
            contentToBindings[content] = bindings;
            XElement parameterBindings = contentNode.Element("Parameters");
            if (parameterBindings != null)
            {
                foreach (XElement parameterBinding in parameterBindings.Elements())
                {
                    string bindingName = parameterBinding.Attribute("Name").Value;
                    string bindingTarget = parameterBinding.Attribute("TemplateParameter").Value;

                    // Name must be one of the content definition's own parameters, and
                    // TemplateParameter must be a declared template parameter.
                    if (!content.Definition.Parameters.Contains(bindingName))
                    {
                        throw new VisualTemplateException(
                            string.Format(Resources.ErrorMessage_InvalidContentParameterName, bindingName,
                                content.Definition.Id),
                            parameterBinding,
                            VisualTemplateErrorType.Syntax);
                    }

                    if (!parameters.TryGetValue(bindingTarget, out ParameterDefinition targetParameter))
                    {
                        throw new VisualTemplateException(
                            string.Format(Resources.ErrorMessage_InvalidTemplateParameterName, bindingTarget),
                            parameterBinding,
                            VisualTemplateErrorType.Syntax);
                    }

                    // Boolean parameters have their invariant string upper-cased, so a value
                    // rendering as "True" is passed on as "TRUE".
                    if (targetParameter.Type == typeof(bool))
                    {
                        bindings[bindingName] = inputs => TypedValueHandler.ToInvariantString(inputs[bindingTarget]).ToUpperInvariant();
                    }
                    else
                    {
                        // The input lookup is deferred to build time, so the binding always reads
                        // the current adapted inputs.
                        bindings[bindingName] = inputs => TypedValueHandler.ToInvariantString(inputs[bindingTarget]);
                    }
                }
            }
        }
        #endregion

        #region Presentation
        /// <summary>
        /// Sends one size request per Content across all compositions, grouped by content
        /// definition, and applies the answers to the placeholder controls. When the library call
        /// fails, it collects the contents whose requests did not succeed.
        /// </summary>
        private void CheckContentSize(IReadOnlyDictionary<string, object> parameterInputs)
        {
            // Grouping by definition means several Contents of the same library item travel
            // together in one group; ToList makes the groups stable so results can be read back
            // afterwards.
            IReadOnlyCollection<IGrouping<ContentDefinition, ContentSizeRequest>> contentRequests =
                contentToUi.Keys.Select(content => new ContentSizeRequest { Content = content })
                    .GroupBy(content => content.Content.Definition)
                    .ToList();

            // Cleared on every call so a failure from a previous build does not leak into this
            // one.
            badContents.Clear();
            if (ctLibraryInfo.TryGetContentSizes(contentRequests))
            {
                IEnumerable<ContentSizeRequest> contentSizeRequests = contentRequests.SelectMany(x => x);
                foreach (ContentSizeRequest request in contentSizeRequests)
                {
                    // The size written here replaces the definition's starting size, so later
                    // measurement sees the real extent.
                    Size size = request.Size;
                    Control ui = contentToUi[request.Content];
                    ui.Width = size.Width;
                    ui.Height = size.Height;
                }
            }
            else
            {
                // Only requests with a non-SUCCESS error code are recorded. BuildComposition turns
                // a non-empty list into an exception.
                badContents.AddRange(contentRequests.SelectMany(x => x)
                    .Where(request => request.Error != ContentSizeRequest.ErrorCode.SUCCESS)
                    .Select(request => request.Content));
            }
        }

        /// <summary>
        /// Recursive and bottom-up. Children are settled first because a panel's visibility depends
        /// on theirs, and margins are then computed only for elements that end up shown.
        /// </summary>
        private void CheckVisibilityAndMargin(FrameworkElement uiElement, IReadOnlyDictionary<string, object> parameterInputs)
        {
            // First scan the UI to set up margins and visible rules based on AlarmIndicator loadstates
            Panel panel = uiElement as Panel;
            if (panel != null)
            {
                foreach (FrameworkElement child in panel.Children.OfType<FrameworkElement>())
                {
                    // Post-order recursion: every descendant's Visibility is final before this
                    // element evaluates its own.
                    CheckVisibilityAndMargin(child, parameterInputs);
                }
            }

            // Visibility. This has to be done before default margins are calculated, so we can be sure that no
            // unneccesary works are done to calculate AlarmIndicatorExtentExpansions for elements with false
            // conditions that never end up being displayed.
            // Panels are visible if any child is visible (conditionals are bottom-up)
            bool visible = panel == null || panel.Children.OfType<FrameworkElement>().Any(ui => ui.Visibility == Visibility.Visible);
            // Every Content control and Container panel has an entry; the root panel never reaches
            // this line because BuildComposition starts at its children.
            Func<IReadOnlyDictionary<string, object>, bool> visibleWhenCondition = uiToConditions[uiElement];
            if (visibleWhenCondition(parameterInputs))
            {
                // With a true condition but no visible children, a panel becomes Hidden rather
                // than Collapsed, so it still takes up layout space; e.g. a container whose two
                // children both fail their conditions.
                uiElement.Visibility = visible ? Visibility.Visible : Visibility.Hidden;

                // Now we know the margin and the visibility conditional, let's read back the visibility
                // of this element.
                // Start with the margins constructed from adding every AlarmIndicator flag width and padding
                // on to the base margin thickness
                Thickness currentMargins = uiToOriginalMargin[uiElement].GetValue(parameterInputs);
                // The base margin is resolved from the node's Margin triggers for these inputs;
                // alarm-indicator space is then added on top.
                Thickness newMargins = currentMargins;

                // Extra margin is added only when the registered item hosts an alarm indicator,
                // the element is visible, and the indicator's configuration applies to these
                // inputs.
                if (uiToItems[uiElement] is IAlarmIndicatorConfigurationHost alarmIndicatorConfigurationHost &&
                    visible &&
                    alarmIndicatorConfigurationHost.TryGetAlarmIndicatorConfiguration(
                        parameterInputs, out AlarmIndicatorLayout layout))
                {
                    if (layout.FlagStyle == AlarmFlagStyle.Hidden)
                    {
                        // An inside, hidden indicator needs no extra space, so the base margin
                        // stays unchanged.
                        if (!layout.IsInside)
                        {
                            // For hidden flags, just add the widths directly to each margin
                            newMargins = new Thickness(
                                currentMargins.Left + layout.Width + layout.Padding + 2,
                                currentMargins.Top + layout.Width + layout.Padding + 2,
                                currentMargins.Right + layout.Width + layout.Padding + 2,
                                currentMargins.Bottom + layout.Width + layout.Padding + 2);
                        }
                    }
                    else
                    {
                        // For visible flags, we first of all set the base margins, then measure the UI
                        // node with those margins.
                        uiElement.Margin = currentMargins;
                        // The element is measured with its base margin because the library
                        // computes expansions from this desired size.
                        uiElement.InvalidateMeasure();
                        uiElement.Measure(new Size(double.MaxValue, double.MaxValue));

                        // Now we have a measurement, we ask the back end to work out the expansions we need to apply
                        // to the margins.
                        AlarmIndicatorExtentExpansionRequest request = new AlarmIndicatorExtentExpansionRequest(
                            uiElement.DesiredSize,
                            !layout.IsInside,
                            layout.Width,
                            layout.Padding,
                            true,
                            FlagStyleToFlagLocation(layout.FlagStyle));
                        // A failed expansion request aborts the whole build with the request's
                        // error code in the message.
                        if (!ctLibraryInfo.TryGetAlarmIndicatorExtentExpansions(new[] {request}))
                        {
                            throw new CompositionException(string.Format(
                                "Unknown error code '{0}' while resolving alarm indicator extent.", request.Error));
                        }

                        // The top-left expansion widens the left and top margins, and the
                        // bottom-right expansion widens the right and bottom margins.
                        newMargins = new Thickness(
                            currentMargins.Left + request.TlhsExpansion.Width,
                            currentMargins.Top + request.TlhsExpansion.Height,
                            currentMargins.Right + request.BrhsExpansion.Width,
                            currentMargins.Bottom + request.BrhsExpansion.Height);
                    }
                }

                // Written only on the visible-condition path; a collapsed element keeps whatever
                // margin it had before.
                uiElement.Margin = newMargins;
            }
            else
            {
                // A false condition collapses the element, so it takes no space, and its
                // descendants' states are irrelevant to layout.
                uiElement.Visibility = Visibility.Collapsed;
            }

            // Invalidated either way, so the root's later Measure and Arrange pick up the changed
            // visibility and margin.
            uiElement.InvalidateMeasure();
            uiElement.InvalidateArrange();
        }

        /// <summary>
        /// Rebuilds the item tree from the panels that are actually visible. Groups take their
        /// visible children as Children, and each level is returned sorted by ZIndex.
        /// </summary>
        private IEnumerable<IItem> GetPanelLayout(Panel parent)
        {
            List<IItem> items = new List<IItem>();
            // Hidden and Collapsed elements are both excluded, so they never reach the layout.
            foreach (FrameworkElement child in parent.Children.OfType<FrameworkElement>().Where(e => e.Visibility == Visibility.Visible))
            {
                if (child is Panel panel)
                {
                    // Handle the panel recursively, as it may not be a group (e.g. like a Grid, because CreateGroup=No)
                    IItem group = uiToItems[panel];
                    // Materialised first so the recursion finishes before its items are appended
                    // to the group.
                    List<IItem> childLayoutItems = GetPanelLayout(panel).ToList();

                    // Every panel is registered with a Group in ParseContainer, so the following cast is safe.
                    IGroup groupItem = (IGroup)group;

                    foreach (IItem childItem in childLayoutItems)
                    {
                        // Appends to the group's Children; ResetGroups emptied these at the start
                        // of the build.
                        groupItem.Children.Add(childItem);
                    }
                    items.Add(group);
                }
                else
                {
                    // Ignore non-items
                    if (uiToItems.TryGetValue(child, out IItem item))
                    {
                        // Only elements registered during parsing become items.
                        items.Add(item);
                    }
                }
            }

            // OrderBy is stable, so items sharing a ZIndex keep document order, and -1 defaults
            // sort before explicit non-negative values. The ordering is evaluated lazily when the
            // caller enumerates it.
            return items.OrderBy(child => child.ZIndex);
        }

        /// <summary>
        /// Clears Children on every group in every composition, not just the one about to be built,
        /// since all of them are shared across builds.
        /// </summary>
        private void ResetGroups()
        {
            foreach (IGroup group in uiToItems.Values.OfType<IGroup>())
            {
                group.Children.Clear();
            }
        }

        #endregion
        #endregion
    }
}
