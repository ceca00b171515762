/*
 * WPF control that shows the command groups of an ICommandManager and feeds each group's rendered
 * width into a CommandBarViewModel, which uses those widths to rearrange the groups. All setup
 * runs on Loaded. That handler resolves the manager, builds the view model as the DataContext and
 * finds the PART_Buttons ItemsControl. It then hooks collection and generator changes and attaches
 * Loaded, SizeChanged and Unloaded handlers to each item container. Those per-container handlers
 * copy widths into the group view models and trigger rearrangement; Unloaded removes them again.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ArchestrA.Visualization.Client.Application.View;
using JaldeMex.ValraRio.Controls.Generic.Events;

namespace JaldeMex.ValraRio.Controls
{
    /// <summary>
    /// The Loaded handler finds this ItemsControl by name in the visual tree of the applied
    /// template.
    /// </summary>
    [TemplatePart(Name = "PART_Buttons", Type = typeof(ItemsControl))]
    public class CommandBar : System.Windows.Controls.ContentControl
    {
        private ItemsControl groupItemsControl;
        private CommandBarViewModel viewModel;

        /// <summary>
        /// Registered as a dependency property so the manager can be set or bound from XAML; if it
        /// is still null on Loaded, it is fetched from the application's services.
        /// </summary>
        public static readonly DependencyProperty CommandManagerProperty;

        static CommandBar()
        {
            CommandManagerProperty = DependencyProperty.Register(nameof(CommandManager), typeof(ICommandManager),
                typeof(CommandBar));

            // Keys the default style on this type, so the theme style that supplies PART_Buttons
            // applies.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(CommandBar), new FrameworkPropertyMetadata(typeof(CommandBar)));
        }

        public CommandBar()
        {
            // Setup is deferred to Loaded because the template's visual children that the
            // PART_Buttons search walks are only in place then.
            Loaded += (sender, args) =>
            {
                var app = App.GetApp(this);
                var provider = new AppToIServiceProviderAdapter(app);
                // A manager set explicitly on the property takes precedence over the service
                // lookup.
                if (CommandManager == null)
                {
                    CommandManager = (ICommandManager)app.GetService(typeof(ICommandManager));
                }

                DataContext = viewModel =
                    new CommandBarViewModel(CommandManager as IInternalCommandManager,
                        new JaldeMex.ValraRio.Controls.Generic.WorkInProgressMonitor(provider, WorkScope.Global, null));
                // Seeds the current width, because the SizeChanged handler below only reports
                // later changes.
                viewModel.ActualWidth = ActualWidth;

                SizeChanged += (o, eventArgs) => { viewModel.ActualWidth = eventArgs.NewSize.Width; };

                // Only the Add action of this collection is handled; containers already present, or
                // generated later, get the per-item handlers through AttachItemHandlersToContainers.
                groupItemsControl = FindVisualChild<System.Windows.Controls.ItemsControl>(this, d => d.Name == "PART_Buttons");
                ((System.Collections.Specialized.INotifyCollectionChanged)groupItemsControl.Items).CollectionChanged += OnItemsControlCollectionChanged;
                // Removing before adding keeps exactly one StatusChanged subscription on this
                // generator.
                groupItemsControl.ItemContainerGenerator.StatusChanged -= OnItemContainerStatusChanged;
                groupItemsControl.ItemContainerGenerator.StatusChanged += OnItemContainerStatusChanged;
                // Containers generated before these subscriptions raise no events, so they get
                // handlers here.
                AttachItemHandlersToContainers();
            };
        }

        public ICommandManager CommandManager
        {
            get { return (ICommandManager)GetValue(CommandManagerProperty); }
            set { SetValue(CommandManagerProperty, value); }
        }

        /// <summary>
        /// Depth-first search that tests the starting node itself before its children and returns
        /// the first match, or null when there is none.
        /// </summary>
        private static T FindVisualChild<T>(DependencyObject current) where T : DependencyObject
        {
            return FindVisualChild<T>(current, t => true);
        }

        private static T FindVisualChild<T>(DependencyObject current, Func<T, bool> predicate) where T : DependencyObject
        {
            return FindVisualChild(current, predicate, true);
        }

        /// <summary>
        /// With ascendingOrder false, children are visited from last to first at every level, so
        /// the last matching descendant in tree order is found first.
        /// </summary>
        private static T FindVisualChild<T>(DependencyObject current, Func<T, bool> predicate, bool ascendingOrder)
            where T : DependencyObject
        {
            var typedChild = current as T;

            // Because the node itself is tested first, searching from `this` would return the
            // CommandBar if it were a T that matched the predicate.
            if (typedChild != null && predicate.Invoke(typedChild))
            {
                return typedChild;
            }

            var count = VisualTreeHelper.GetChildrenCount(current);
            if (ascendingOrder)
            {
                for (var i = 0; i < count; i++)
                {
                    var child = FindVisualChild<T>(VisualTreeHelper.GetChild(current, i), predicate, true);
                    if (child != null)
                    {
                        return child;
                    }
                }
            }
            else
            {
                for (var i = count - 1; i >= 0; i--)
                {
                    var child = FindVisualChild<T>(VisualTreeHelper.GetChild(current, i), predicate, false);
                    if (child != null)
                    {
                        return child;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Static because it only needs the sender; it keeps the group view model's width in step
        /// with its container's size.
        /// </summary>
        private static void OnItemSizeChanged(object sender, SizeChangedEventArgs sizeChangedEventArgs)
        {
            var element = sender as FrameworkElement;
            if (element == null)
            {
                return;
            }

            // Containers whose DataContext is not a CommandGroupViewModel are ignored.
            var commandGroupViewModel = element.DataContext as CommandGroupViewModel;
            if (commandGroupViewModel == null)
            {
                return;
            }

            commandGroupViewModel.ActualWidth = sizeChangedEventArgs.NewSize.Width;
        }

        /// <summary>
        /// Also called directly from AttachItemHandlersToContainers with null event args for
        /// containers that are already loaded; the args are never read.
        /// </summary>
        private void OnItemLoaded(object sender, RoutedEventArgs routedEventArgs)
        {
            var element = sender as FrameworkElement;
            if (element == null)
            {
                return;
            }

            var commandGroupViewModel = element.DataContext as CommandGroupViewModel;
            if (commandGroupViewModel == null)
            {
                return;
            }

            // When an item is loaded (or reloaded), ActualWidth should be available.
            commandGroupViewModel.ActualWidth = element.ActualWidth;

            // Update each command group so that if they don't all fit, the last one onwards are moved to the popup.
            viewModel.UpdateCommandGroupArrangement();
        }

        private void OnItemUnloaded(object sender, RoutedEventArgs routedEventArgs)
        {
            var element = sender as FrameworkElement;
            if (element == null)
            {
                return;
            }

            // All three handlers are removed together. A container that loads again only gets them
            // back when AttachItemHandlersToContainers runs.
            element.Unloaded -= OnItemUnloaded;
            element.SizeChanged -= OnItemSizeChanged;
            element.Loaded -= OnItemLoaded;
        }

        /// <summary>
        /// Only the ContainersGenerated status means ContainerFromItem can return containers, so
        /// other statuses are ignored.
        /// </summary>
        private void OnItemContainerStatusChanged(object sender, EventArgs eventArgs)
        {
            if (groupItemsControl.ItemContainerGenerator.Status == System.Windows.Controls.Primitives.GeneratorStatus.ContainersGenerated)
            {
                AttachItemHandlersToContainers();
            }
        }

        private void AttachItemHandlersToContainers()
        {
            foreach (var item in groupItemsControl.Items)
            {
                var control = groupItemsControl.ItemContainerGenerator.ContainerFromItem(item) as FrameworkElement;
                if (control == null)
                {
                    continue;
                }

                // Removing before adding lets this method run repeatedly, on Loaded and on each
                // ContainersGenerated status, without stacking handlers.
                control.Loaded -= OnItemLoaded;
                control.SizeChanged -= OnItemSizeChanged;
                control.Unloaded -= OnItemUnloaded;
                control.Loaded += OnItemLoaded;
                control.SizeChanged += OnItemSizeChanged;
                control.Unloaded += OnItemUnloaded;

                // An already-loaded container will not raise Loaded again, so its width is
                // recorded and the groups are rearranged once here.
                if (control.IsLoaded)
                {
                    OnItemLoaded(control, null);
                }
            }
        }

        private void OnItemsControlCollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs notifyCollectionChangedEventArgs)
        {
            if (notifyCollectionChangedEventArgs.Action != System.Collections.Specialized.NotifyCollectionChangedAction.Add)
            {
                return;
            }

            // When an item is added, subscribe to its events.
            // Unsubscribing upon unload is critical, as the added item is part of the CommandManager's command collection,
            // and we don't want to retain a reference to this CommandBar that way.
            foreach (var item in notifyCollectionChangedEventArgs.NewItems)
            {
                // Returns null when the container has not been generated yet, for example under
                // virtualization; such items are skipped here and get handlers once generated.
                var control = groupItemsControl.ItemContainerGenerator.ContainerFromItem(item) as FrameworkElement;
                if (control == null)
                {
                    continue;
                }

                control.Loaded += OnItemLoaded;
                control.SizeChanged += OnItemSizeChanged;
                control.Unloaded += OnItemUnloaded;
            }
        }
    }
}
