// Stand-in for Telerik UI for WPF (Telerik.Windows.Controls): XAML namespace, RadBusyIndicator, RadComboBox,
// ViewModelBase, VisualStudio2013Palette, TextSearch, the visual tree extensions (ChildrenOfType,
// ParentOfType, FindChildByType) and ClipboardHelper, as parts 014 and 025 use them. Not Telerik's code.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Linq.Expressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;

[assembly: XmlnsDefinition("http://schemas.telerik.com/2008/xaml/presentation", "Telerik.Windows.Controls")]
[assembly: XmlnsDefinition("http://schemas.telerik.com/2008/xaml/presentation", "Telerik.Windows.Controls.GridView")]
[assembly: XmlnsDefinition("http://schemas.telerik.com/2008/xaml/presentation", "Telerik.Windows.Controls.TreeListView")]
[assembly: XmlnsDefinition("http://schemas.telerik.com/2008/xaml/presentation", "Telerik.Windows.Controls.TreeView")]
[assembly: XmlnsDefinition("http://schemas.telerik.com/2008/xaml/presentation", "Telerik.Windows.Data")]
[assembly: XmlnsDefinition("http://schemas.telerik.com/2008/xaml/presentation", "Telerik.Windows.DragDrop")]
[assembly: XmlnsPrefix("http://schemas.telerik.com/2008/xaml/presentation", "telerik")]

namespace Telerik.Windows.Controls
{
    /// <summary>Shows a busy message over its content while IsBusy, and disables the content.</summary>
    public class RadBusyIndicator : ContentControl
    {
        /// <summary>
        /// This stub shows the busy content as soon as IsBusy turns true and draws no progress bar.
        /// Telerik's RadBusyIndicator instead waits for its DisplayAfter delay before showing and
        /// draws an animated indicator.
        /// </summary>
        public static readonly DependencyProperty IsBusyProperty = DependencyProperty.Register(
            nameof(IsBusy), typeof(bool), typeof(RadBusyIndicator), new PropertyMetadata(false, (d, e) => ((RadBusyIndicator)d).Update()));
        public static readonly DependencyProperty BusyContentProperty = DependencyProperty.Register(
            nameof(BusyContent), typeof(object), typeof(RadBusyIndicator), new PropertyMetadata("Loading...", (d, e) => ((RadBusyIndicator)d).Update()));

        private static readonly ControlTemplate BusyTemplate = CreateTemplate();

        static RadBusyIndicator()
        {
            TemplateProperty.OverrideMetadata(typeof(RadBusyIndicator), new FrameworkPropertyMetadata(BusyTemplate));
        }

        public bool IsBusy { get => (bool)GetValue(IsBusyProperty); set => SetValue(IsBusyProperty, value); }
        public object BusyContent { get => GetValue(BusyContentProperty); set => SetValue(BusyContentProperty, value); }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            Update();
        }

        private void Update()
        {
            if (GetTemplateChild("PART_Busy") is ContentPresenter busy)
            {
                busy.Content = BusyContent;
                busy.Visibility = IsBusy ? Visibility.Visible : Visibility.Collapsed;
            }
            if (GetTemplateChild("PART_Content") is UIElement content) content.IsEnabled = !IsBusy;
        }

        private static ControlTemplate CreateTemplate()
        {
            var grid = new FrameworkElementFactory(typeof(Grid));
            var content = new FrameworkElementFactory(typeof(ContentPresenter), "PART_Content");
            var busy = new FrameworkElementFactory(typeof(ContentPresenter), "PART_Busy");
            busy.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            busy.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            grid.AppendChild(content);
            grid.AppendChild(busy);
            var template = new ControlTemplate(typeof(RadBusyIndicator)) { VisualTree = grid };
            template.Seal();
            return template;
        }
    }

    /// <summary>The combo box.</summary>
    public class RadComboBox : ComboBox
    {
    }

    /// <summary>Base of view models: property change notification.</summary>
    public abstract class ViewModelBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

        protected void OnPropertyChanged<T>(Expression<Func<T>> propertyExpression)
        {
            var member = propertyExpression.Body as MemberExpression ?? (propertyExpression.Body as UnaryExpression)?.Operand as MemberExpression;
            OnPropertyChanged(member?.Member.Name);
        }
    }

    /// <summary>The colours of the Visual Studio 2013 theme; LoadPreset picks the light, blue or dark set.</summary>
    public sealed class VisualStudio2013Palette
    {
        public enum ColorVariation { Light, Dark, Blue }

        private VisualStudio2013Palette() { }

        public static VisualStudio2013Palette Palette { get; } = new VisualStudio2013Palette();

        public ColorVariation Variation { get; private set; }
        public Color MainColor { get; private set; } = Colors.White;
        public Color MarkerColor { get; private set; } = Color.FromRgb(0x1E, 0x1E, 0x1E);
        public Color AccentColor { get; private set; } = Color.FromRgb(0x33, 0x99, 0xFF);

        /// <summary>
        /// Only three colours are kept and set here. Telerik's palette holds many more, such as
        /// BasicColor and StrongColor, and each of its presets sets all of them. The Dark case here
        /// leaves AccentColor as it was, so LoadPreset(Blue) followed by LoadPreset(Dark) keeps the
        /// Blue accent.
        /// </summary>
        public static void LoadPreset(ColorVariation variation)
        {
            Palette.Variation = variation;
            switch (variation)
            {
                case ColorVariation.Dark:
                    Palette.MainColor = Color.FromRgb(0x2D, 0x2D, 0x30);
                    Palette.MarkerColor = Colors.White;
                    break;
                case ColorVariation.Blue:
                    Palette.MainColor = Color.FromRgb(0xFF, 0xFF, 0xFF);
                    Palette.MarkerColor = Color.FromRgb(0x1E, 0x1E, 0x1E);
                    Palette.AccentColor = Color.FromRgb(0x36, 0x4E, 0x6F);
                    break;
                default:
                    Palette.MainColor = Colors.White;
                    Palette.MarkerColor = Color.FromRgb(0x1E, 0x1E, 0x1E);
                    Palette.AccentColor = Color.FromRgb(0x33, 0x99, 0xFF);
                    break;
            }
        }
    }

    /// <summary>TextPath: the member of an item that its text (and tree path segment) comes from.</summary>
    public static class TextSearch
    {
        public static readonly DependencyProperty TextPathProperty = DependencyProperty.RegisterAttached(
            "TextPath", typeof(string), typeof(TextSearch), new PropertyMetadata(null));

        public static string GetTextPath(DependencyObject element) => (string)element.GetValue(TextPathProperty);

        public static void SetTextPath(DependencyObject element, string value) => element.SetValue(TextPathProperty, value);
    }

    /// <summary>Visual tree look-ups.</summary>
    public static class ChildrenOfTypeExtensions
    {
        /// <summary>All visual descendants of type T.</summary>
        public static IEnumerable<T> ChildrenOfType<T>(this DependencyObject element) where T : DependencyObject
        {
            if (element == null) yield break;
            var count = element is Visual || element is System.Windows.Media.Media3D.Visual3D ? VisualTreeHelper.GetChildrenCount(element) : 0;
            for (var i = 0; i < count; i++)
            {
                var child = VisualTreeHelper.GetChild(element, i);
                if (child is T typed) yield return typed;
                foreach (var descendant in child.ChildrenOfType<T>()) yield return descendant;
            }
        }

        /// <summary>The first visual descendant of type T, or null.</summary>
        public static T FindChildByType<T>(this DependencyObject element) where T : DependencyObject => element.ChildrenOfType<T>().FirstOrDefault();

        /// <summary>The nearest ancestor (visual, else logical) of type T, or null.</summary>
        public static T ParentOfType<T>(this DependencyObject element) where T : DependencyObject
        {
            var current = element == null ? null : Parent(element);
            while (current != null && !(current is T)) current = Parent(current);
            return current as T;
        }

        private static DependencyObject Parent(DependencyObject element)
            => (element is Visual || element is System.Windows.Media.Media3D.Visual3D ? VisualTreeHelper.GetParent(element) : null) ?? LogicalTreeHelper.GetParent(element);
    }
}

namespace Telerik.Windows.Controls.GridView
{
}

namespace Telerik.Windows.Data
{
    /// <summary>Reads the clipboard text as a table (rows of tab-separated cells).</summary>
    public static class ClipboardHelper
    {
        public static List<List<string>> GetClipboardAsTable()
        {
            if (!Clipboard.ContainsText()) return null;
            var text = Clipboard.GetText();
            var lines = text.Replace("\r\n", "\n").Split('\n').ToList();
            if (lines.Count > 0 && lines[lines.Count - 1].Length == 0) lines.RemoveAt(lines.Count - 1);
            return lines.Select(l => l.Split('\t').ToList()).ToList();
        }
    }
}
