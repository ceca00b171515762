// Stand-in for the shared parts of the ActiproSoftware WPF controls: XAML namespaces, ThemeManager,
// VisualTreeHelperExtended, list extensions, the property grid's string resources (SR), and the ribbon and
// word-wheel controls that parts 009 and 025 use. Written from the callers; not Actipro's code.
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;

[assembly: ThemeInfo(ResourceDictionaryLocation.None, ResourceDictionaryLocation.SourceAssembly)]
[assembly: XmlnsDefinition("http://schemas.actiprosoftware.com/winfx/xaml/docking", "ActiproSoftware.Windows.Controls.Docking")]
[assembly: XmlnsDefinition("http://schemas.actiprosoftware.com/winfx/xaml/docking", "ActiproSoftware.Windows.Controls.Docking.Serialization")]
[assembly: XmlnsDefinition("http://schemas.actiprosoftware.com/winfx/xaml/propgrid", "ActiproSoftware.Windows.Controls.PropertyGrid")]
[assembly: XmlnsDefinition("http://schemas.actiprosoftware.com/winfx/xaml/propgrid", "ActiproSoftware.Windows.Controls.PropertyGrid.Editors")]
[assembly: XmlnsDefinition("http://schemas.actiprosoftware.com/winfx/xaml/propgrid", "ActiproSoftware.Windows.Controls.PropertyGrid.Primitives")]
[assembly: XmlnsDefinition("http://schemas.actiprosoftware.com/winfx/xaml/editors", "ActiproSoftware.Windows.Controls.Editors")]
[assembly: XmlnsDefinition("http://schemas.actiprosoftware.com/winfx/xaml/editors", "ActiproSoftware.Windows.Controls.Editors.Primitives")]
[assembly: XmlnsDefinition("http://schemas.actiprosoftware.com/winfx/xaml/editors", "ActiproSoftware.Windows.Controls.Editors.Parts")]
[assembly: XmlnsDefinition("http://schemas.actiprosoftware.com/winfx/xaml/editors", "ActiproSoftware.Windows.Controls.Editors.Parts.Primitives")]
[assembly: XmlnsDefinition("http://schemas.actiprosoftware.com/winfx/xaml/editors", "ActiproSoftware.Windows.Controls.Editors.Interop.PropertyGrid.PropertyEditors")]
[assembly: XmlnsDefinition("http://schemas.actiprosoftware.com/winfx/xaml/editorswordwheel", "ActiproSoftware.Windows.Controls.Editors.WordWheel")]
[assembly: XmlnsDefinition("http://schemas.actiprosoftware.com/winfx/xaml/ribbon", "ActiproSoftware.Windows.Controls.Ribbon")]
[assembly: XmlnsDefinition("http://schemas.actiprosoftware.com/winfx/xaml/ribbon", "ActiproSoftware.Windows.Controls.Ribbon.Controls")]
[assembly: XmlnsDefinition("http://schemas.actiprosoftware.com/winfx/xaml/ribbon", "ActiproSoftware.Windows.Controls.Ribbon.Input")]
[assembly: XmlnsDefinition("http://schemas.actiprosoftware.com/winfx/xaml/shared", "ActiproSoftware.Windows")]
[assembly: XmlnsDefinition("http://schemas.actiprosoftware.com/winfx/xaml/themes", "ActiproSoftware.Windows.Themes")]
[assembly: XmlnsDefinition("http://schemas.actiprosoftware.com/winfx/xaml/controls", "ActiproSoftware.Windows.Controls")]
[assembly: XmlnsDefinition("http://schemas.actiprosoftware.com/winfx/xaml/workbench", "ActiproSoftware.Windows.Controls.Workbench")]

namespace ActiproSoftware.Windows.Controls
{
    /// <summary>
    /// Assembly attributes map the Actipro XAML namespaces onto these CLR namespaces. ThemeManager
    /// counts nested BeginUpdate and EndUpdate calls and never goes below zero. GetAncestor starts
    /// at the element's parent, not the element itself. RemoveAll walks the list backwards, so
    /// removals do not shift the items it has yet to check. SR returns a custom string when one is
    /// set, else its default. The ribbon ButtonBase copies IsChecked from a checkable parameter on
    /// each RequerySuggested, but only when CanExecute marks it handled. PopupButton and
    /// WordWheelTextBox each bind a Popup to their content, and the word wheel opens only for
    /// non-empty text.
    /// </summary>
    internal static class NamespaceAnchor { }
}

namespace ActiproSoftware.Windows.Controls.Workbench
{
    internal static class NamespaceAnchor { }
}

namespace ActiproSoftware.Windows.Themes
{
    /// <summary>Application theme switches; BeginUpdate/EndUpdate batch changes.</summary>
    public static class ThemeManager
    {
        private static int updateLevel;

        /// <summary>Whether native (operating system) styles are used for the native WPF controls.</summary>
        public static bool AreNativeThemesEnabled { get; set; }

        public static bool IsUpdating => updateLevel > 0;

        public static void BeginUpdate() => updateLevel++;

        public static void EndUpdate()
        {
            if (updateLevel > 0) updateLevel--;
        }
    }
}

namespace ActiproSoftware.Windows.Media
{
    /// <summary>Visual tree look-ups.</summary>
    public static class VisualTreeHelperExtended
    {
        /// <summary>The nearest visual ancestor of type T, or null.</summary>
        public static T GetAncestor<T>(DependencyObject element) where T : DependencyObject
        {
            var current = element == null ? null : VisualTreeHelper.GetParent(element);
            while (current != null && !(current is T)) current = VisualTreeHelper.GetParent(current);
            return current as T;
        }
    }
}

namespace ActiproSoftware.Windows.Extensions
{
    /// <summary>Range operations on lists (e.g. ObservableCollection).</summary>
    public static class IListExtensions
    {
        public static void AddRange<T>(this IList<T> list, IEnumerable<T> items)
        {
            foreach (var item in items) list.Add(item);
        }

        /// <summary>Removes the items that match; returns how many were removed.</summary>
        public static int RemoveAll<T>(this IList<T> list, Predicate<T> match)
        {
            var removed = 0;
            for (var i = list.Count - 1; i >= 0; i--)
            {
                if (!match(list[i])) continue;
                list.RemoveAt(i);
                removed++;
            }
            return removed;
        }
    }
}

namespace ActiproSoftware.Products.PropertyGrid
{
    /// <summary>Names of the property grid's strings.</summary>
    public enum SRName { UICategoryMiscText }

    /// <summary>The property grid's strings; SetCustomString replaces one.</summary>
    public static class SR
    {
        private static readonly Dictionary<string, string> Custom = new Dictionary<string, string>();
        private static readonly Dictionary<string, string> Defaults = new Dictionary<string, string> { { nameof(SRName.UICategoryMiscText), "Misc" } };

        public static void SetCustomString(string name, string value)
        {
            lock (Custom) Custom[name] = value;
        }

        public static string GetString(SRName name)
        {
            lock (Custom)
                return Custom.TryGetValue(name.ToString(), out var value) ? value : Defaults[name.ToString()];
        }
    }
}

namespace ActiproSoftware.Windows.Controls.Ribbon.Input
{
    /// <summary>A command parameter through which a command reports back whether its control is checked.</summary>
    public interface ICheckableCommandParameter
    {
        object Tag { get; set; }
        bool? IsChecked { get; set; }
        bool Handled { get; set; }
    }

    public class CheckableCommandParameter : ICheckableCommandParameter
    {
        public object Tag { get; set; }
        public bool? IsChecked { get; set; }
        public bool Handled { get; set; }
    }
}

namespace ActiproSoftware.Windows.Controls.Ribbon.Controls.Primitives
{
    using ActiproSoftware.Windows.Controls.Ribbon.Input;

    /// <summary>A ribbon button: when its CommandParameter is checkable, IsChecked follows what the command reports.</summary>
    public abstract class ButtonBase : System.Windows.Controls.Primitives.ButtonBase
    {
        public static readonly DependencyProperty IsCheckedProperty = DependencyProperty.Register(
            nameof(IsChecked), typeof(bool?), typeof(ButtonBase), new PropertyMetadata(false));

        protected ButtonBase()
        {
            CommandManager.RequerySuggested += OnRequerySuggested;
        }

        public bool? IsChecked { get => (bool?)GetValue(IsCheckedProperty); set => SetValue(IsCheckedProperty, value); }

        private void OnRequerySuggested(object sender, EventArgs e)
        {
            if (Command == null || !(CommandParameter is ICheckableCommandParameter parameter)) return;
            parameter.Handled = false;
            Command.CanExecute(parameter);
            if (parameter.Handled) IsChecked = parameter.IsChecked;
        }
    }
}

namespace ActiproSoftware.Windows.Controls.Ribbon.Controls
{
    /// <summary>How a collapse button collapses the ribbon.</summary>
    public enum CollapseButtonMode { OneClick }

    /// <summary>The button that minimizes the ribbon (IsChecked).</summary>
    public class CollapseButton : ToggleButton
    {
        public static readonly DependencyProperty ModeProperty = DependencyProperty.Register(
            nameof(Mode), typeof(CollapseButtonMode), typeof(CollapseButton), new PropertyMetadata(CollapseButtonMode.OneClick));

        public CollapseButtonMode Mode { get => (CollapseButtonMode)GetValue(ModeProperty); set => SetValue(ModeProperty, value); }
    }

    /// <summary>A button that opens a popup with its PopupContent; ButtonStyle styles the button.</summary>
    public class PopupButton : ToggleButton
    {
        public static readonly DependencyProperty ButtonStyleProperty = DependencyProperty.Register(
            nameof(ButtonStyle), typeof(Style), typeof(PopupButton), new PropertyMetadata(null, (d, e) => ((PopupButton)d).Style = (Style)e.NewValue));
        public static readonly DependencyProperty ShowQuickAccessToolbarOverflowButtonProperty = DependencyProperty.Register(
            nameof(ShowQuickAccessToolbarOverflowButton), typeof(bool), typeof(PopupButton), new PropertyMetadata(true));
        public static readonly DependencyProperty RotateIconWhenOpenProperty = DependencyProperty.Register(
            nameof(RotateIconWhenOpen), typeof(bool), typeof(PopupButton), new PropertyMetadata(true));
        public static readonly DependencyProperty ShowLabelProperty = DependencyProperty.Register(
            nameof(ShowLabel), typeof(bool), typeof(PopupButton), new PropertyMetadata(true));
        public static readonly DependencyProperty PopupContentProperty = DependencyProperty.Register(
            nameof(PopupContent), typeof(object), typeof(PopupButton), new PropertyMetadata(null));

        private readonly Popup popup;

        public PopupButton()
        {
            popup = new Popup { PlacementTarget = this, Placement = PlacementMode.Bottom, StaysOpen = false };
            popup.SetBinding(Popup.IsOpenProperty, new System.Windows.Data.Binding(nameof(IsChecked)) { Source = this, Mode = System.Windows.Data.BindingMode.TwoWay });
            popup.SetBinding(Popup.ChildProperty, new System.Windows.Data.Binding(nameof(PopupContent)) { Source = this });
        }

        public Style ButtonStyle { get => (Style)GetValue(ButtonStyleProperty); set => SetValue(ButtonStyleProperty, value); }
        public bool ShowQuickAccessToolbarOverflowButton { get => (bool)GetValue(ShowQuickAccessToolbarOverflowButtonProperty); set => SetValue(ShowQuickAccessToolbarOverflowButtonProperty, value); }
        public bool RotateIconWhenOpen { get => (bool)GetValue(RotateIconWhenOpenProperty); set => SetValue(RotateIconWhenOpenProperty, value); }
        public bool ShowLabel { get => (bool)GetValue(ShowLabelProperty); set => SetValue(ShowLabelProperty, value); }
        public object PopupContent { get => GetValue(PopupContentProperty); set => SetValue(PopupContentProperty, value); }
    }
}

namespace ActiproSoftware.Windows.Controls.Editors.WordWheel
{
    /// <summary>When the word wheel list appears.</summary>
    public enum WordWheelStyle { AppearsOnType }

    /// <summary>A search text box; with AppearsOnType the WordWheelDropDown content opens below it while text is typed.</summary>
    public class WordWheelTextBox : TextBox
    {
        public static readonly DependencyProperty WatermarkStyleProperty = DependencyProperty.Register(
            nameof(WatermarkStyle), typeof(Style), typeof(WordWheelTextBox), new PropertyMetadata(null));
        public static readonly DependencyProperty WordWheelDropDownProperty = DependencyProperty.Register(
            nameof(WordWheelDropDown), typeof(object), typeof(WordWheelTextBox), new PropertyMetadata(null));
        public static readonly DependencyProperty WordWheelStyleProperty = DependencyProperty.Register(
            nameof(WordWheelStyle), typeof(WordWheelStyle), typeof(WordWheelTextBox), new PropertyMetadata(WordWheelStyle.AppearsOnType));

        private readonly Popup popup;

        public WordWheelTextBox()
        {
            popup = new Popup { PlacementTarget = this, Placement = PlacementMode.Bottom, StaysOpen = false };
            popup.SetBinding(Popup.ChildProperty, new System.Windows.Data.Binding(nameof(WordWheelDropDown)) { Source = this });
        }

        public Style WatermarkStyle { get => (Style)GetValue(WatermarkStyleProperty); set => SetValue(WatermarkStyleProperty, value); }
        public object WordWheelDropDown { get => GetValue(WordWheelDropDownProperty); set => SetValue(WordWheelDropDownProperty, value); }
        public WordWheelStyle WordWheelStyle { get => (WordWheelStyle)GetValue(WordWheelStyleProperty); set => SetValue(WordWheelStyleProperty, value); }

        protected override void OnTextChanged(TextChangedEventArgs e)
        {
            base.OnTextChanged(e);
            popup.IsOpen = WordWheelStyle == WordWheelStyle.AppearsOnType && !string.IsNullOrEmpty(Text) && WordWheelDropDown != null;
        }
    }
}
