// Stand-in for Telerik UI for WPF, Telerik.Windows.DragDrop: DragDropManager (attach drag-initialize,
// drag-over, drop and give-feedback handlers to elements; runs WPF drag and drop underneath), the payload
// manager and the drag visual, as part 025 uses them. Not Telerik's code.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Telerik.Windows.DragDrop
{
    /// <summary>A drag is about to start: set Data, DragVisual and AllowedEffects, or Cancel.</summary>
    public class DragInitializeEventArgs : RadRoutedEventArgs
    {
        public DragInitializeEventArgs(RoutedEvent routedEvent, object source, Point relativeStartPoint) : base(routedEvent, source)
        {
            RelativeStartPoint = relativeStartPoint;
            AllowedEffects = DragDropEffects.All;
        }

        public object Data { get; set; }
        public object DragVisual { get; set; }
        public Point DragVisualOffset { get; set; }
        public Point RelativeStartPoint { get; }
        public DragDropEffects AllowedEffects { get; set; }
        public bool Cancel { get; set; }
    }

    /// <summary>Drag-over and drop data: the dragged Data and the Effects.</summary>
    public class DragEventArgs : RadRoutedEventArgs
    {
        private readonly System.Windows.DragEventArgs inner;

        public DragEventArgs(RoutedEvent routedEvent, object source, System.Windows.DragEventArgs inner) : base(routedEvent, source)
        {
            this.inner = inner;
        }

        public object Data => inner.Data;
        public DragDropEffects Effects { get => inner.Effects; set => inner.Effects = value; }
        public DragDropEffects AllowedEffects => inner.AllowedEffects;
        public Point GetPosition(IInputElement element) => inner.GetPosition(element);
    }

    /// <summary>Feedback while dragging; UseDefaultCursors keeps the system cursors.</summary>
    public class GiveFeedbackEventArgs : RadRoutedEventArgs
    {
        public GiveFeedbackEventArgs(RoutedEvent routedEvent, object source, DragDropEffects effects) : base(routedEvent, source) { Effects = effects; }
        public DragDropEffects Effects { get; }
        public bool UseDefaultCursors { get; set; } = true;
    }

    /// <summary>What is shown while dragging.</summary>
    public class DragVisual : ContentControl
    {
        public DragDropEffects Effects { get; set; }
    }

    /// <summary>Makes and reads drag payloads.</summary>
    public static class DragDropPayloadManager
    {
        /// <summary>
        /// The dataConverter argument is ignored and an empty DataObject is returned. Telerik's
        /// payload uses the converter to offer the dragged data in other formats when a drop target
        /// asks for them.
        /// </summary>
        public static IDataObject GeneratePayload(object dataConverter) => new DataObject();

        public static object GetDataFromObject(object draggedData, string format)
        {
            var data = draggedData as IDataObject;
            return data != null && data.GetDataPresent(format) ? data.GetData(format) : null;
        }
    }

    /// <summary>Attaches drag and drop handlers; a drag starts when the mouse moves far enough with the left button down.</summary>
    public static class DragDropManager
    {
        /// <summary>
        /// Only these four events exist in this stub. Telerik's DragDropManager also raises
        /// DragEnter, DragLeave, QueryContinueDrag and DragDropCompleted.
        /// </summary>
        public static readonly RoutedEvent DragInitializeEvent = EventManager.RegisterRoutedEvent(
            "DragInitialize", RoutingStrategy.Bubble, typeof(EventHandler<DragInitializeEventArgs>), typeof(DragDropManager));
        public static readonly RoutedEvent DragOverEvent = EventManager.RegisterRoutedEvent(
            "DragOver", RoutingStrategy.Bubble, typeof(EventHandler<DragEventArgs>), typeof(DragDropManager));
        public static readonly RoutedEvent DropEvent = EventManager.RegisterRoutedEvent(
            "Drop", RoutingStrategy.Bubble, typeof(EventHandler<DragEventArgs>), typeof(DragDropManager));
        public static readonly RoutedEvent GiveFeedbackEvent = EventManager.RegisterRoutedEvent(
            "GiveFeedback", RoutingStrategy.Bubble, typeof(EventHandler<GiveFeedbackEventArgs>), typeof(DragDropManager));

        private static readonly ConditionalWeakTable<UIElement, DragSource> Sources = new ConditionalWeakTable<UIElement, DragSource>();
        private static readonly ConditionalWeakTable<UIElement, object> Targets = new ConditionalWeakTable<UIElement, object>();

        public static void AddDragInitializeHandler(DependencyObject element, EventHandler<DragInitializeEventArgs> handler, bool handledEventsToo = false)
        {
            var ui = (UIElement)element;
            ui.AddHandler(DragInitializeEvent, handler, handledEventsToo);
            Sources.GetValue(ui, e => new DragSource(e));
        }

        public static void RemoveDragInitializeHandler(DependencyObject element, EventHandler<DragInitializeEventArgs> handler)
            => ((UIElement)element).RemoveHandler(DragInitializeEvent, handler);

        public static void AddDragOverHandler(DependencyObject element, EventHandler<DragEventArgs> handler, bool handledEventsToo = false)
        {
            var ui = (UIElement)element;
            ui.AddHandler(DragOverEvent, handler, handledEventsToo);
            HookTarget(ui);
        }

        public static void RemoveDragOverHandler(DependencyObject element, EventHandler<DragEventArgs> handler)
            => ((UIElement)element).RemoveHandler(DragOverEvent, handler);

        public static void AddDropHandler(DependencyObject element, EventHandler<DragEventArgs> handler, bool handledEventsToo = false)
        {
            var ui = (UIElement)element;
            ui.AddHandler(DropEvent, handler, handledEventsToo);
            HookTarget(ui);
        }

        public static void RemoveDropHandler(DependencyObject element, EventHandler<DragEventArgs> handler)
            => ((UIElement)element).RemoveHandler(DropEvent, handler);

        public static void AddGiveFeedbackHandler(DependencyObject element, EventHandler<GiveFeedbackEventArgs> handler, bool handledEventsToo = false)
        {
            var ui = (UIElement)element;
            ui.AddHandler(GiveFeedbackEvent, handler, handledEventsToo);
            if (!Targets.TryGetValue(ui, out _))
            {
                Targets.Add(ui, null);
                ui.GiveFeedback += OnGiveFeedback;
            }
        }

        public static void RemoveGiveFeedbackHandler(DependencyObject element, EventHandler<GiveFeedbackEventArgs> handler)
            => ((UIElement)element).RemoveHandler(GiveFeedbackEvent, handler);

        private static void HookTarget(UIElement element)
        {
            element.AllowDrop = true;
            element.DragOver -= OnDragOver;
            element.DragOver += OnDragOver;
            element.Drop -= OnDrop;
            element.Drop += OnDrop;
        }

        private static void OnDragOver(object sender, System.Windows.DragEventArgs e)
        {
            if (e.Handled) return;
            var args = new DragEventArgs(DragOverEvent, e.OriginalSource, e);
            ((UIElement)sender).RaiseEvent(args);
            e.Handled = true;
        }

        private static void OnDrop(object sender, System.Windows.DragEventArgs e)
        {
            if (e.Handled) return;
            var args = new DragEventArgs(DropEvent, e.OriginalSource, e);
            ((UIElement)sender).RaiseEvent(args);
            e.Handled = true;
        }

        private static void OnGiveFeedback(object sender, System.Windows.GiveFeedbackEventArgs e)
        {
            if (e.Handled) return;
            var args = new GiveFeedbackEventArgs(GiveFeedbackEvent, sender, e.Effects);
            ((UIElement)sender).RaiseEvent(args);
            e.UseDefaultCursors = args.UseDefaultCursors;
            e.Handled = args.Handled;
        }

        private sealed class DragSource
        {
            private readonly UIElement element;
            private Point? start;

            public DragSource(UIElement element)
            {
                this.element = element;
                element.PreviewMouseLeftButtonDown += (s, e) => start = e.GetPosition(element);
                element.PreviewMouseLeftButtonUp += (s, e) => start = null;
                element.PreviewMouseMove += OnMouseMove;
            }

            private void OnMouseMove(object sender, MouseEventArgs e)
            {
                if (start == null || e.LeftButton != MouseButtonState.Pressed) return;
                var position = e.GetPosition(element);
                if (Math.Abs(position.X - start.Value.X) < SystemParameters.MinimumHorizontalDragDistance
                    && Math.Abs(position.Y - start.Value.Y) < SystemParameters.MinimumVerticalDragDistance) return;
                var args = new DragInitializeEventArgs(DragInitializeEvent, e.OriginalSource, start.Value);
                start = null;
                element.RaiseEvent(args);
                if (args.Cancel || args.Data == null) return;
                // A plain WPF drag is started here. The DragVisual and DragVisualOffset set by
                // handlers are never shown, whereas Telerik shows the drag visual near the cursor
                // during the drag.
                System.Windows.DragDrop.DoDragDrop(element, args.Data, args.AllowedEffects);
            }
        }
    }
}
