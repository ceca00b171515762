/*
 * Collects every layout item whose alarm indicator is present and not Hidden, walking groups
 * depth-first so nested contents are found too. IdentifyAlarmFlagItems passes each top-level item
 * to the base Visit, the two overrides add matches to a shared list, and that list is copied out
 * and then cleared.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using JaldeMex.CtDraw.Composition.Model;
using JaldeMex.CtDraw.Composition.Visitor;

namespace JaldeMex.CtDraw.Composition
{
    public class LayoutAlarmFlagItemsIdentifier : LayoutItemVisitor
    {
        /// <summary>
        /// Holds the matches for a single call only; the finally block empties it, so each call
        /// starts from nothing even if a visit throws.
        /// </summary>
        private readonly List<IItem> alarmFlagItems = new List<IItem>();
        private static readonly Lazy<LayoutAlarmFlagItemsIdentifier> lazyInstance = new Lazy<LayoutAlarmFlagItemsIdentifier>(LazyThreadSafetyMode.ExecutionAndPublication);

        public LayoutAlarmFlagItemsIdentifier()
        {
        }

        public static LayoutAlarmFlagItemsIdentifier Instance => lazyInstance.Value;

        public IReadOnlyCollection<IItem> IdentifyAlarmFlagItems(ILayout layout)
        {
            try
            {
                foreach (var graphic in layout.Items)
                {
                    Visit(graphic);
                }
                return alarmFlagItems.ToArray();
            }
            finally
            {
                alarmFlagItems.Clear();
            }
        }

        protected internal override void VisitGroup(IGroup group)
        {
            // Items with no alarm indicator, or whose flag is Hidden, are skipped, but their
            // children are still visited.
            if (group.AlarmIndicator != null && group.AlarmIndicator.FlagStyle != VisualTemplate.AlarmFlagStyle.Hidden)
            {
                // The group is added before its children are visited, so a flagged group that
                // holds a flagged content yields [group, content] in that order.
                alarmFlagItems.Add(group);
            }

            foreach (var childGraphic in group.Children)
            {
                Visit(childGraphic);
            }
        }

        protected internal override void VisitContent(IContent content)
        {
            if (content.AlarmIndicator != null && content.AlarmIndicator.FlagStyle != VisualTemplate.AlarmFlagStyle.Hidden)
            {
                alarmFlagItems.Add(content);
            }
        }
    }
}
