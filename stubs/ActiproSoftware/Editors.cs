// Stand-in for the ActiproSoftware WPF editors (ActiproSoftware.Windows.Controls.Editors and .Primitives,
// .Parts, .Parts.Primitives, .Interop.PropertyGrid.PropertyEditors): the part-based edit boxes, parts and
// property-grid editors parts 003 and 025 use and subclass, and MaskedTextBox. Each edit box shows its
// slotted items (part groups, parts, text) in a row; a part edits the value as text. Not Actipro's code.
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using ActiproSoftware.Windows.Controls.Editors.Parts.Primitives;
using ActiproSoftware.Windows.Controls.Editors.Primitives;
using ActiproSoftware.Windows.Controls.PropertyGrid;
using ActiproSoftware.Windows.Controls.PropertyGrid.Editors;

namespace ActiproSoftware.Windows.Controls.Editors
{
    /// <summary>The text box of the legacy editors (parts 025's NicConfigView edits an address in it).</summary>
    public class MaskedTextBox : TextBox
    {
    }
}

namespace ActiproSoftware.Windows.Controls.Editors.Primitives
{
    /// <summary>The items (part groups, parts, other elements) an edit box or part group shows in a row.</summary>
    public class SlottedItemCollection : ObservableCollection<object>
    {
    }

    /// <summary>Two-way binding of a target property to a source property.</summary>
    public static class SyncBinding
    {
        public static BindingExpressionBase CreateBinding(DependencyObject source, DependencyProperty sourceProperty,
            DependencyObject target, DependencyProperty targetProperty, UpdateSourceTrigger updateSourceTrigger)
        {
            return BindingOperations.SetBinding(target, targetProperty, new Binding
            {
                Source = source,
                Path = new PropertyPath(sourceProperty),
                Mode = BindingMode.TwoWay,
                UpdateSourceTrigger = updateSourceTrigger
            });
        }
    }

    /// <summary>A control that shows generated slotted items side by side.</summary>
    public abstract class SlottedItemsControlBase : Control
    {
        private static readonly ControlTemplate RowTemplate = CreateRowTemplate();

        protected SlottedItemsControlBase()
        {
            Items = new SlottedItemCollection();
            Template = RowTemplate;
            Focusable = false;
        }

        /// <summary>The generated items.</summary>
        public SlottedItemCollection Items { get; }

        protected virtual void GenerateDefaultItems(SlottedItemCollection defaultItems)
        {
        }

        protected override void OnInitialized(EventArgs e)
        {
            base.OnInitialized(e);
            if (Items.Count == 0) GenerateDefaultItems(Items);
        }

        private static ControlTemplate CreateRowTemplate()
        {
            var items = new FrameworkElementFactory(typeof(ItemsControl));
            items.SetValue(UIElement.FocusableProperty, false);
            items.SetBinding(ItemsControl.ItemsSourceProperty, new Binding(nameof(Items)) { RelativeSource = RelativeSource.TemplatedParent });
            var panel = new FrameworkElementFactory(typeof(StackPanel));
            panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
            items.SetValue(ItemsControl.ItemsPanelProperty, new ItemsPanelTemplate(panel));
            var border = new FrameworkElementFactory(typeof(Border));
            border.SetBinding(Border.BackgroundProperty, new Binding(nameof(Background)) { RelativeSource = RelativeSource.TemplatedParent });
            border.SetBinding(Border.BorderBrushProperty, new Binding(nameof(BorderBrush)) { RelativeSource = RelativeSource.TemplatedParent });
            border.SetBinding(Border.BorderThicknessProperty, new Binding(nameof(BorderThickness)) { RelativeSource = RelativeSource.TemplatedParent });
            border.AppendChild(items);
            var template = new ControlTemplate(typeof(SlottedItemsControlBase)) { VisualTree = border };
            template.Seal();
            return template;
        }
    }

    /// <summary>An edit box of values of type T, made of part groups; converts values to and from text.</summary>
    public abstract class TypeSpecificEditBoxBase<T> : SlottedItemsControlBase
    {
        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
            "Value", typeof(T), typeof(TypeSpecificEditBoxBase<T>),
            new FrameworkPropertyMetadata(default(T), FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        public static readonly DependencyProperty InitialValueProperty = DependencyProperty.Register(
            "InitialValue", typeof(T), typeof(TypeSpecificEditBoxBase<T>), new FrameworkPropertyMetadata(default(T)));

        public T Value { get => (T)GetValue(ValueProperty); set => SetValue(ValueProperty, value); }

        public T InitialValue { get => (T)GetValue(InitialValueProperty); set => SetValue(InitialValueProperty, value); }

        /// <summary>The value as text.</summary>
        public string Text => ConvertToString(Value);

        protected abstract string ConvertToString(T value);

        protected abstract T ConvertFromString(string text);

        /// <summary>
        /// No default items are generated here, so an edit box shows only what a subclass adds to
        /// Items. Actipro's edit boxes generate their own part group by default.
        /// </summary>
        protected override void GenerateDefaultItems(SlottedItemCollection defaultItems)
        {
        }
    }

    /// <summary>An edit box of double-based values (sizes, points ...).</summary>
    public abstract class DoubleEditBoxBase<T> : TypeSpecificEditBoxBase<T>
    {
    }
}

namespace ActiproSoftware.Windows.Controls.Editors.Parts.Primitives
{
    /// <summary>A group of parts editing one value of type T inside an edit box.</summary>
    public abstract class TypeSpecificPartGroupBase<T> : SlottedItemsControlBase
    {
        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
            "Value", typeof(T), typeof(TypeSpecificPartGroupBase<T>),
            new FrameworkPropertyMetadata(default(T), FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        public static readonly DependencyProperty InitialValueProperty = DependencyProperty.Register(
            "InitialValue", typeof(T), typeof(TypeSpecificPartGroupBase<T>), new FrameworkPropertyMetadata(default(T)));

        public T Value { get => (T)GetValue(ValueProperty); set => SetValue(ValueProperty, value); }

        public T InitialValue { get => (T)GetValue(InitialValueProperty); set => SetValue(InitialValueProperty, value); }

        /// <summary>The edit box holding this group.</summary>
        public Control ParentEditBox { get; set; }

        protected abstract string ConvertToString(T value);

        protected abstract T ConvertFromString(string text);

        protected override void GenerateDefaultItems(SlottedItemCollection defaultItems)
        {
        }
    }

    /// <summary>A part group of double-based values.</summary>
    public abstract class DoublePartGroupBase<T> : TypeSpecificPartGroupBase<T>
    {
    }

    /// <summary>One editable part: shows GetString(Value) in a text box and takes back what TryGetEffectiveValue accepts.</summary>
    public abstract class TypeSpecificPartBase<T> : Control
    {
        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
            "Value", typeof(T), typeof(TypeSpecificPartBase<T>),
            new FrameworkPropertyMetadata(default(T), FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnValueChanged));

        public static readonly DependencyProperty InitialValueProperty = DependencyProperty.Register(
            "InitialValue", typeof(T), typeof(TypeSpecificPartBase<T>), new FrameworkPropertyMetadata(default(T)));

        private readonly TextBox textBox;

        protected TypeSpecificPartBase()
        {
            textBox = new TextBox { BorderThickness = new Thickness(0), Padding = new Thickness(0), MinWidth = 16 };
            textBox.LostKeyboardFocus += (s, e) => Commit();
            textBox.PreviewKeyDown += OnTextKeyDown;
            textBox.PreviewTextInput += OnTextInput;
            AddVisualChild(textBox);
            AddLogicalChild(textBox);
        }

        public T Value { get => (T)GetValue(ValueProperty); set => SetValue(ValueProperty, value); }

        public T InitialValue { get => (T)GetValue(InitialValueProperty); set => SetValue(InitialValueProperty, value); }

        /// <summary>The part group holding this part.</summary>
        public Control ParentGroup { get; set; }

        /// <summary>Format string for numbers shown by the part.</summary>
        public string Format { get; set; }

        /// <summary>Typing one of these characters moves the focus to the next part.</summary>
        public string MoveFocusCharacters { get; set; }

        protected abstract string GetString(T value);

        protected abstract bool TryGetEffectiveValue(string stringValue, out T value);

        protected override int VisualChildrenCount => 1;

        protected override System.Windows.Media.Visual GetVisualChild(int index) => textBox;

        protected override Size MeasureOverride(Size constraint)
        {
            textBox.Measure(constraint);
            return textBox.DesiredSize;
        }

        protected override Size ArrangeOverride(Size arrangeBounds)
        {
            textBox.Arrange(new Rect(arrangeBounds));
            return arrangeBounds;
        }

        protected override void OnInitialized(EventArgs e)
        {
            base.OnInitialized(e);
            textBox.Text = GetString(Value);
        }

        private void Commit()
        {
            if (TryGetEffectiveValue(textBox.Text, out var value)) Value = value;
            else textBox.Text = GetString(Value);
        }

        /// <summary>
        /// Only Enter and Escape are handled here: Up and Down do not change the value. Actipro's
        /// parts step the value with the arrow keys.
        /// </summary>
        private void OnTextKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter) Commit();
            else if (e.Key == Key.Escape) textBox.Text = GetString(Value);
        }

        private void OnTextInput(object sender, TextCompositionEventArgs e)
        {
            if (!string.IsNullOrEmpty(MoveFocusCharacters) && e.Text.Length == 1 && MoveFocusCharacters.Contains(e.Text))
            {
                e.Handled = true;
                Commit();
                textBox.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
            }
        }

        private static void OnValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var part = (TypeSpecificPartBase<T>)d;
            part.textBox.Text = part.GetString((T)e.NewValue);
        }
    }
}

namespace ActiproSoftware.Windows.Controls.Editors.Parts
{
    /// <summary>Edits the width of a Size? value.</summary>
    public class SizeWidthPart : TypeSpecificPartBase<Size?>
    {
        protected override string GetString(Size? value) => value?.Width.ToString(Format, CultureInfo.CurrentCulture);

        protected override bool TryGetEffectiveValue(string stringValue, out Size? value)
        {
            value = Value;
            if (!double.TryParse(stringValue, NumberStyles.Float, CultureInfo.CurrentCulture, out var width) || width < 0) return false;
            value = new Size(width, Value?.Height ?? InitialValue?.Height ?? 0);
            return true;
        }
    }

    /// <summary>Edits the height of a Size? value.</summary>
    public class SizeHeightPart : TypeSpecificPartBase<Size?>
    {
        protected override string GetString(Size? value) => value?.Height.ToString(Format, CultureInfo.CurrentCulture);

        protected override bool TryGetEffectiveValue(string stringValue, out Size? value)
        {
            value = Value;
            if (!double.TryParse(stringValue, NumberStyles.Float, CultureInfo.CurrentCulture, out var height) || height < 0) return false;
            value = new Size(Value?.Width ?? InitialValue?.Width ?? 0, height);
            return true;
        }
    }
}

namespace ActiproSoftware.Windows.Controls.Editors.Interop.PropertyGrid.PropertyEditors.Primitives
{
    /// <summary>A property editor whose value template is created by CreateDataTemplate.</summary>
    public abstract class PropertyEditorBase : PropertyEditor
    {
        private DataTemplate created;

        public override DataTemplate ValueTemplate
        {
            get => base.ValueTemplate ?? (created ?? (created = CreateDataTemplate()));
            set => base.ValueTemplate = value;
        }

        protected virtual DataTemplate CreateDataTemplate() => null;
    }

    /// <summary>A property editor showing the value in an edit box of type TEditBox.</summary>
    public abstract class TypeSpecificEditBoxPropertyEditorBase<TEditBox, TValue> : PropertyEditorBase where TEditBox : FrameworkElement
    {
        protected TypeSpecificEditBoxPropertyEditorBase()
        {
            PropertyType = typeof(TValue);
        }

        protected override DataTemplate CreateDataTemplate()
        {
            var valueProperty = typeof(TEditBox).GetField("ValueProperty", BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy)?.GetValue(null) as DependencyProperty;
            var factory = new FrameworkElementFactory(typeof(TEditBox));
            if (valueProperty != null)
                factory.SetBinding(valueProperty, new Binding("Value") { Mode = BindingMode.TwoWay, ValidatesOnDataErrors = true, ValidatesOnExceptions = true });
            var template = new DataTemplate { VisualTree = factory };
            template.Seal();
            return template;
        }
    }

    /// <summary>A property editor of values of type T typed as text: parsed with T's converter, formatted with Format, kept within Minimum..Maximum.</summary>
    public abstract class TextPropertyEditorBase<T> : PropertyEditorBase where T : struct
    {
        protected TextPropertyEditorBase()
        {
            PropertyType = typeof(T);
        }

        public string Format { get; set; }

        protected virtual bool IsInRange(T value) => true;

        protected override DataTemplate CreateDataTemplate()
        {
            var converter = new TextConverter(this);
            return ValueTemplateSelector.CreateTemplate(typeof(TextBox), TextBox.TextProperty, converter, new RangeRule(this));
        }

        private string ToText(object value)
        {
            if (value == null) return string.Empty;
            if (!string.IsNullOrEmpty(Format) && value is IFormattable formattable) return formattable.ToString(Format, CultureInfo.CurrentCulture);
            return TypeDescriptor.GetConverter(typeof(T)).ConvertToString(null, CultureInfo.CurrentCulture, value);
        }

        private bool TryParse(string text, out T value)
        {
            value = default(T);
            try
            {
                var parsed = TypeDescriptor.GetConverter(typeof(T)).ConvertFromString(null, CultureInfo.CurrentCulture, text);
                if (!(parsed is T typed)) return false;
                value = typed;
                return true;
            }
            catch (Exception ex) when (ex is FormatException || ex is NotSupportedException || ex is ArgumentException || ex.InnerException is FormatException)
            {
                return false;
            }
        }

        private sealed class TextConverter : IValueConverter
        {
            private readonly TextPropertyEditorBase<T> editor;
            public TextConverter(TextPropertyEditorBase<T> editor) { this.editor = editor; }
            public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => editor.ToText(value);
            public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
                => editor.TryParse(value as string, out var parsed) ? (object)parsed : DependencyProperty.UnsetValue;
        }

        private sealed class RangeRule : ValidationRule
        {
            private readonly TextPropertyEditorBase<T> editor;
            public RangeRule(TextPropertyEditorBase<T> editor) { this.editor = editor; }
            public override ValidationResult Validate(object value, CultureInfo cultureInfo)
            {
                if (!editor.TryParse(value as string, out var parsed)) return new ValidationResult(false, "The value is not valid.");
                return editor.IsInRange(parsed) ? ValidationResult.ValidResult : new ValidationResult(false, "The value is out of range.");
            }
        }
    }

    /// <summary>A text editor of numbers with optional Minimum, Maximum and StepValue.</summary>
    public abstract class NumericPropertyEditorBase<T> : TextPropertyEditorBase<T> where T : struct, IComparable<T>
    {
        public T? Minimum { get; set; }

        public T? Maximum { get; set; }

        /// <summary>
        /// StepValue is stored but nothing in this stub reads it, since no spinner is shown.
        /// Actipro's numeric editors step the value by it.
        /// </summary>
        public T? StepValue { get; set; }

        protected override bool IsInRange(T value)
            => (Minimum == null || value.CompareTo(Minimum.Value) >= 0) && (Maximum == null || value.CompareTo(Maximum.Value) <= 0);
    }
}

namespace ActiproSoftware.Windows.Controls.Editors.Interop.PropertyGrid.PropertyEditors
{
    using ActiproSoftware.Windows.Controls.Editors.Interop.PropertyGrid.PropertyEditors.Primitives;

    /// <summary>
    /// Each of these editors edits its value in a plain TextBox, parsed with the type's
    /// TypeConverter, in this stub. Actipro's editors use the matching part-based edit box instead,
    /// such as an Int32EditBox for Int32PropertyEditor.
    /// </summary>
    public class Int32PropertyEditor : NumericPropertyEditorBase<int> { }
    public class Int64PropertyEditor : NumericPropertyEditorBase<long> { }
    public class DoublePropertyEditor : NumericPropertyEditorBase<double> { }
    public class DateTimePropertyEditor : NumericPropertyEditorBase<DateTime> { }
    public class TimeSpanPropertyEditor : NumericPropertyEditorBase<TimeSpan> { }
    public class ColorPropertyEditor : TextPropertyEditorBase<System.Windows.Media.Color> { }
    public class PointPropertyEditor : TextPropertyEditorBase<Point> { }
    public class SizePropertyEditor : TextPropertyEditorBase<Size> { }
    public class VectorPropertyEditor : TextPropertyEditorBase<Vector> { }
    public class RectPropertyEditor : TextPropertyEditorBase<Rect> { }
    public class ThicknessPropertyEditor : TextPropertyEditorBase<Thickness> { }
    public class Int32RectPropertyEditor : TextPropertyEditorBase<Int32Rect> { }
    public class CornerRadiusPropertyEditor : TextPropertyEditorBase<CornerRadius> { }
}
