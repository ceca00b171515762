// Stand-in for the ActiproSoftware WPF docking (ActiproSoftware.Windows.Controls.Docking and .Serialization):
// DockSite, SplitContainer, Workspace, TabbedMdiHost, ToolWindowContainer, docking windows and the layout
// serializer, as part 009 uses them. Documents are tabs of the TabbedMdiHost, tool windows tabs of their
// container, containers laid side by side with splitters. Not Actipro's code.
using System;
using System.Collections;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using System.Xml.Linq;

namespace ActiproSoftware.Windows.Controls.Docking
{
    /// <summary>Event data naming a docking window; Cancel stops a closing.</summary>
    public class DockingWindowEventArgs : RoutedEventArgs
    {
        public DockingWindowEventArgs(RoutedEvent routedEvent, DockingWindow window) : base(routedEvent, window)
        {
            Window = window;
        }

        public DockingWindow Window { get; }

        public bool Cancel { get; set; }
    }

    /// <summary>A window of a DockSite, shown as a tab of its container; Title is the tab header.</summary>
    public abstract class DockingWindow : TabItem
    {
        public static readonly DependencyProperty TitleProperty = DependencyProperty.Register(
            nameof(Title), typeof(string), typeof(DockingWindow), new PropertyMetadata(null, (d, e) => ((DockingWindow)d).UpdateHeader()));

        public static readonly DependencyProperty ImageSourceProperty = DependencyProperty.Register(
            nameof(ImageSource), typeof(ImageSource), typeof(DockingWindow), new PropertyMetadata(null, (d, e) => ((DockingWindow)d).UpdateHeader()));

        public string Title { get => (string)GetValue(TitleProperty); set => SetValue(TitleProperty, value); }

        public ImageSource ImageSource { get => (ImageSource)GetValue(ImageSourceProperty); set => SetValue(ImageSourceProperty, value); }

        /// <summary>True for windows the DockSite generated for an item of DocumentItemsSource.</summary>
        public bool IsContainerForItem { get; internal set; }

        /// <summary>The DockSite owning this window.</summary>
        public DockSite DockSite { get; internal set; }

        /// <summary>Selects the window's tab and gives it the focus.</summary>
        public void Activate()
        {
            var host = Parent as TabControl ?? ItemsControl.ItemsControlFromItemContainer(this) as TabControl;
            if (host != null) host.SelectedItem = host.Items.Contains(this) ? this : host.SelectedItem;
            IsSelected = true;
            Focus();
            DockSite?.OnWindowActivated(this);
        }

        /// <summary>Closes the window unless a WindowClosing handler cancels.</summary>
        public void Close()
        {
            if (DockSite != null) DockSite.CloseWindow(this);
            else (ItemsControl.ItemsControlFromItemContainer(this) as TabControl)?.Items.Remove(this);
        }

        protected override void OnSelected(RoutedEventArgs e)
        {
            base.OnSelected(e);
            DockSite?.OnWindowActivated(this);
        }

        /// <summary>The tab header: image, title and a close button.</summary>
        private void UpdateHeader()
        {
            var panel = new StackPanel { Orientation = Orientation.Horizontal };
            if (ImageSource != null) panel.Children.Add(new Image { Source = ImageSource, Width = 16, Height = 16, Margin = new Thickness(0, 0, 4, 0) });
            panel.Children.Add(new TextBlock { Text = Title, VerticalAlignment = VerticalAlignment.Center });
            var close = new Button { Content = "\u00D7", Padding = new Thickness(2, 0, 2, 0), Margin = new Thickness(6, 0, 0, 0), BorderThickness = new Thickness(0), Background = Brushes.Transparent, Focusable = false };
            close.Click += (s, e) => Close();
            panel.Children.Add(close);
            Header = panel;
        }
    }

    /// <summary>A document: a tab of the TabbedMdiHost.</summary>
    public class DocumentWindow : DockingWindow
    {
    }

    /// <summary>A tool window: a tab of a ToolWindowContainer that can be closed (IsOpen false) and reopened.</summary>
    public class ToolWindow : DockingWindow
    {
        public static readonly DependencyProperty IsOpenProperty = DependencyProperty.Register(
            nameof(IsOpen), typeof(bool), typeof(ToolWindow), new PropertyMetadata(true,
                (d, e) => ((ToolWindow)d).Visibility = (bool)e.NewValue ? Visibility.Visible : Visibility.Collapsed));

        public bool IsOpen { get => (bool)GetValue(IsOpenProperty); set => SetValue(IsOpenProperty, value); }
    }

    /// <summary>Holds tool windows as tabs.</summary>
    public class ToolWindowContainer : TabControl
    {
    }

    /// <summary>Holds the documents as tabs.</summary>
    public class TabbedMdiHost : TabControl
    {
    }

    /// <summary>The document area of a DockSite.</summary>
    public class Workspace : ContentControl
    {
    }

    /// <summary>Lays its children side by side (Orientation) with splitters between them.</summary>
    public class SplitContainer : Grid
    {
        private bool laidOut;

        public Orientation Orientation { get; set; } = Orientation.Horizontal;

        protected override Size MeasureOverride(Size constraint)
        {
            if (!laidOut) LayOut();
            return base.MeasureOverride(constraint);
        }

        /// <summary>The sizes of the children (star lengths), as saved in a layout.</summary>
        internal string Sizes
        {
            get => string.Join(";", Definitions().Where((d, i) => i % 2 == 0).Select(d => d.Value.ToString(CultureInfo.InvariantCulture)));
            set
            {
                if (!laidOut) LayOut();
                var sizes = value.Split(';');
                var defs = Definitions().Where((d, i) => i % 2 == 0).ToList();
                for (var i = 0; i < defs.Count && i < sizes.Length; i++)
                    if (double.TryParse(sizes[i], NumberStyles.Float, CultureInfo.InvariantCulture, out var size)) SetDefinition(i * 2, new GridLength(size, GridUnitType.Star));
            }
        }

        private System.Collections.Generic.IEnumerable<GridLength> Definitions()
            => Orientation == Orientation.Horizontal
                ? ColumnDefinitions.Select(c => new GridLength(c.ActualWidth, GridUnitType.Star))
                : RowDefinitions.Select(r => new GridLength(r.ActualHeight, GridUnitType.Star));

        private void SetDefinition(int index, GridLength length)
        {
            if (Orientation == Orientation.Horizontal) ColumnDefinitions[index].Width = length;
            else RowDefinitions[index].Height = length;
        }

        private void LayOut()
        {
            laidOut = true;
            var panes = Children.OfType<UIElement>().Where(c => !(c is GridSplitter)).ToList();
            for (var i = 0; i < panes.Count; i++)
            {
                if (i > 0)
                {
                    var splitter = new GridSplitter { ResizeBehavior = GridResizeBehavior.PreviousAndNext, Background = Brushes.Transparent };
                    if (Orientation == Orientation.Horizontal)
                    {
                        ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                        splitter.Width = 4;
                        splitter.HorizontalAlignment = HorizontalAlignment.Stretch;
                        SetColumn(splitter, ColumnDefinitions.Count - 1);
                    }
                    else
                    {
                        RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                        splitter.Height = 4;
                        splitter.VerticalAlignment = VerticalAlignment.Stretch;
                        SetRow(splitter, RowDefinitions.Count - 1);
                    }
                    Children.Add(splitter);
                }
                // the workspace takes three parts of the room, tool windows one
                var length = new GridLength(panes[i] is Workspace ? 3 : 1, GridUnitType.Star);
                if (Orientation == Orientation.Horizontal)
                {
                    ColumnDefinitions.Add(new ColumnDefinition { Width = length });
                    SetColumn(panes[i], ColumnDefinitions.Count - 1);
                }
                else
                {
                    RowDefinitions.Add(new RowDefinition { Height = length });
                    SetRow(panes[i], RowDefinitions.Count - 1);
                }
            }
        }
    }

    /// <summary>
    /// The root of a docking layout: holds the containers, generates a DocumentWindow for each item of
    /// DocumentItemsSource and raises WindowRegistered, WindowClosing and WindowClosed.
    /// </summary>
    [ContentProperty(nameof(Content))]
    public class DockSite : ContentControl
    {
        public static readonly DependencyProperty DocumentItemsSourceProperty = DependencyProperty.Register(
            nameof(DocumentItemsSource), typeof(IEnumerable), typeof(DockSite), new PropertyMetadata(null, OnDocumentItemsSourceChanged));

        public static readonly RoutedEvent WindowRegisteredEvent = EventManager.RegisterRoutedEvent(
            nameof(WindowRegistered), RoutingStrategy.Bubble, typeof(EventHandler<DockingWindowEventArgs>), typeof(DockSite));

        public static readonly RoutedEvent WindowClosingEvent = EventManager.RegisterRoutedEvent(
            nameof(WindowClosing), RoutingStrategy.Bubble, typeof(EventHandler<DockingWindowEventArgs>), typeof(DockSite));

        public static readonly RoutedEvent WindowClosedEvent = EventManager.RegisterRoutedEvent(
            nameof(WindowClosed), RoutingStrategy.Bubble, typeof(EventHandler<DockingWindowEventArgs>), typeof(DockSite));

        /// <summary>
        /// This stub has no dragging, floating or auto-hide of windows: containers stay where the
        /// markup puts them. Actipro's DockSite lets the user drag windows to dock them elsewhere
        /// or float them.
        /// </summary>
        public DockSite()
        {
            DocumentWindows = new ObservableCollection<DocumentWindow>();
            ToolWindows = new ObservableCollection<ToolWindow>();
            Loaded += (s, e) =>
            {
                RegisterToolWindows();
                HostDocuments();
            };
        }

        public event EventHandler<DockingWindowEventArgs> WindowRegistered { add => AddHandler(WindowRegisteredEvent, value); remove => RemoveHandler(WindowRegisteredEvent, value); }

        public event EventHandler<DockingWindowEventArgs> WindowClosing { add => AddHandler(WindowClosingEvent, value); remove => RemoveHandler(WindowClosingEvent, value); }

        public event EventHandler<DockingWindowEventArgs> WindowClosed { add => AddHandler(WindowClosedEvent, value); remove => RemoveHandler(WindowClosedEvent, value); }

        public IEnumerable DocumentItemsSource { get => (IEnumerable)GetValue(DocumentItemsSourceProperty); set => SetValue(DocumentItemsSourceProperty, value); }

        public ObservableCollection<DocumentWindow> DocumentWindows { get; }

        public ObservableCollection<ToolWindow> ToolWindows { get; }

        /// <summary>The document activated last (null when none is open).</summary>
        public DocumentWindow LastActiveDocument { get; private set; }

        internal void OnWindowActivated(DockingWindow window)
        {
            if (window is DocumentWindow document) LastActiveDocument = document;
        }

        internal void CloseWindow(DockingWindow window)
        {
            var closing = new DockingWindowEventArgs(WindowClosingEvent, window);
            RaiseEvent(closing);
            if (closing.Cancel) return;
            if (window is ToolWindow tool)
            {
                tool.IsOpen = false;
            }
            else if (window is DocumentWindow document)
            {
                DocumentWindows.Remove(document);
                FindHost<TabbedMdiHost>()?.Items.Remove(document);
                if (LastActiveDocument == document) LastActiveDocument = DocumentWindows.LastOrDefault();
            }
            RaiseEvent(new DockingWindowEventArgs(WindowClosedEvent, window));
        }

        internal T FindHost<T>() where T : DependencyObject => Find<T>(Content as DependencyObject).FirstOrDefault();

        internal System.Collections.Generic.IEnumerable<T> Find<T>(DependencyObject root) where T : DependencyObject
        {
            if (root == null) yield break;
            if (root is T found) yield return found;
            foreach (var child in LogicalTreeHelper.GetChildren(root).OfType<DependencyObject>())
                foreach (var item in Find<T>(child)) yield return item;
        }

        protected override void OnContentChanged(object oldContent, object newContent)
        {
            base.OnContentChanged(oldContent, newContent);
            HostDocuments();
        }

        /// <summary>Puts the documents made before the TabbedMdiHost was there into it.</summary>
        private void HostDocuments()
        {
            var host = FindHost<TabbedMdiHost>();
            if (host == null) return;
            foreach (var window in DocumentWindows)
                if (!host.Items.Contains(window)) host.Items.Add(window);
        }

        private void RegisterToolWindows()
        {
            foreach (var tool in Find<ToolWindow>(Content as DependencyObject).ToList())
            {
                if (ToolWindows.Contains(tool)) continue;
                tool.DockSite = this;
                ToolWindows.Add(tool);
                RaiseEvent(new DockingWindowEventArgs(WindowRegisteredEvent, tool));
            }
        }

        private void AddDocument(object item)
        {
            var window = new DocumentWindow { DataContext = item, Content = item, IsContainerForItem = true, DockSite = this };
            DocumentWindows.Add(window);
            FindHost<TabbedMdiHost>()?.Items.Add(window);
            RaiseEvent(new DockingWindowEventArgs(WindowRegisteredEvent, window));
        }

        private void RemoveDocument(object item)
        {
            var window = DocumentWindows.FirstOrDefault(w => Equals(w.DataContext, item));
            if (window == null) return;
            DocumentWindows.Remove(window);
            FindHost<TabbedMdiHost>()?.Items.Remove(window);
            if (LastActiveDocument == window) LastActiveDocument = DocumentWindows.LastOrDefault();
            RaiseEvent(new DockingWindowEventArgs(WindowClosedEvent, window));
        }

        private void OnItemsChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.Action == NotifyCollectionChangedAction.Reset)
            {
                foreach (var window in DocumentWindows.ToList()) RemoveDocument(window.DataContext);
                foreach (var item in DocumentItemsSource ?? Enumerable.Empty<object>()) AddDocument(item);
                return;
            }
            if (e.OldItems != null) foreach (var item in e.OldItems) RemoveDocument(item);
            if (e.NewItems != null) foreach (var item in e.NewItems) AddDocument(item);
        }

        private static void OnDocumentItemsSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var site = (DockSite)d;
            if (e.OldValue is INotifyCollectionChanged oldItems) oldItems.CollectionChanged -= site.OnItemsChanged;
            foreach (var window in site.DocumentWindows.ToList()) site.RemoveDocument(window.DataContext);
            if (e.NewValue is IEnumerable items) foreach (var item in items) site.AddDocument(item);
            if (e.NewValue is INotifyCollectionChanged newItems) newItems.CollectionChanged += site.OnItemsChanged;
        }
    }
}

namespace ActiproSoftware.Windows.Controls.Docking.Serialization
{
    /// <summary>What a layout saves.</summary>
    public enum DockSiteSerializationBehavior { All }

    /// <summary>What loading does with a tool window the layout names but the DockSite lacks.</summary>
    public enum DockingWindowDeserializationBehavior { AutoCreate }

    /// <summary>Saves and restores the tool windows (open, selected) and the splitter sizes of a DockSite as XML.</summary>
    public class DockSiteLayoutSerializer
    {
        public DockSiteSerializationBehavior SerializationBehavior { get; set; }

        public DockingWindowDeserializationBehavior ToolWindowDeserializationBehavior { get; set; }

        /// <summary>
        /// Only each tool window's name, open and selected state and each SplitContainer's star
        /// sizes are written, and SerializationBehavior is never read. Actipro's serializer also
        /// records where each window is docked.
        /// </summary>
        public void SaveToFile(string path, DockSite dockSite)
        {
            var root = new XElement("DockSiteLayout");
            foreach (var tool in dockSite.ToolWindows)
                root.Add(new XElement("ToolWindow", new XAttribute("Name", tool.Name ?? string.Empty),
                    new XAttribute("IsOpen", tool.IsOpen), new XAttribute("IsSelected", tool.IsSelected)));
            foreach (var split in dockSite.Find<SplitContainer>(dockSite.Content as DependencyObject))
                root.Add(new XElement("SplitContainer", new XAttribute("Sizes", split.Sizes)));
            root.Save(path);
        }

        public void LoadFromFile(string path, DockSite dockSite)
        {
            var root = XElement.Load(path);
            foreach (var element in root.Elements("ToolWindow"))
            {
                var name = (string)element.Attribute("Name");
                var tool = dockSite.ToolWindows.FirstOrDefault(t => t.Name == name)
                           ?? dockSite.Find<ToolWindow>(dockSite.Content as DependencyObject).FirstOrDefault(t => t.Name == name);
                if (tool == null && ToolWindowDeserializationBehavior == DockingWindowDeserializationBehavior.AutoCreate && !string.IsNullOrEmpty(name))
                {
                    tool = new ToolWindow { Name = name, Title = name, DockSite = dockSite };
                    dockSite.FindHost<ToolWindowContainer>()?.Items.Add(tool);
                    dockSite.ToolWindows.Add(tool);
                }
                if (tool == null) continue;
                tool.IsOpen = (bool?)element.Attribute("IsOpen") ?? true;
                if ((bool?)element.Attribute("IsSelected") == true) tool.IsSelected = true;
            }
            var splits = dockSite.Find<SplitContainer>(dockSite.Content as DependencyObject).ToList();
            var sizes = root.Elements("SplitContainer").Select(e => (string)e.Attribute("Sizes")).ToList();
            for (var i = 0; i < splits.Count && i < sizes.Count; i++)
                if (!string.IsNullOrEmpty(sizes[i])) splits[i].Sizes = sizes[i];
        }
    }
}
