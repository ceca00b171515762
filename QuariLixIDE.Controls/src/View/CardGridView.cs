/*
 * Shows grid rows grouped into cards by the property named in CardGroup, with cards, column
 * headers and cells as three competing kinds of selection. SelectedCard holds a group key,
 * SelectedHeader holds a header display name and SelectedCell holds a cell value. The change
 * callbacks and the selected-cells handler keep these three apart: choosing one checks its control
 * and clears or unchecks the others. previousCellInfo remembers the last highlighted cell so it
 * can be deselected when another cell, a card or a header takes over. With IsCardSelectionLinked
 * and the Mixed selection unit, picking a cell also picks its card, and picking a card selects one
 * of its rows.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Dynamic;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using Telerik.Windows.Controls.GridView;
using Telerik.Windows.Data;

namespace JaldeMex.ValraRio.Controls.View
{
    using GridControls;
    using JaldeMex.Common.ThrowHelper;
    using Telerik.Windows.Controls;

    /// <summary>
    /// Grid view that shows its items grouped as cards.
    /// </summary>
    public class CardGridView : CiGridView
    {
        /// <summary>
        /// CardGroupProperty
        /// </summary>
        public static readonly DependencyProperty CardGroupProperty = DependencyProperty.Register(
            "CardGroup",
            typeof(string),
            typeof(CardGridView),
            new PropertyMetadata(string.Empty, CardGroupPropertyChangedCallback));
        
        /// <summary>
        /// HeaderProperty
        /// </summary>
        public static readonly DependencyProperty HeaderProperty = DependencyProperty.Register(
            "Header",
            typeof(string),
            typeof(CardGridView),
            new PropertyMetadata(string.Empty));

        /// <summary>
        /// CardDataTemplateProperty
        /// </summary>
        public static readonly DependencyProperty CardDataTemplateProperty = DependencyProperty.Register(
            "CardDataTemplate",
            typeof(DataTemplate),
            typeof(CardGridView),
            new PropertyMetadata(null));

        /// <summary>
        /// SelectedCardDataTemplateProperty
        /// </summary>
        public static readonly DependencyProperty SelectedCardDataTemplateProperty = DependencyProperty.Register(
            "SelectedCardDataTemplate",
            typeof(DataTemplate),
            typeof(CardGridView),
            new PropertyMetadata(null));

        /// <summary>
        /// HighlightedGroupProperty
        /// </summary>
        public static readonly DependencyProperty HighlightedGroupProperty = DependencyProperty.Register(
            "HighlightedGroup",
            typeof(object),
            typeof(CardGridView),
            new PropertyMetadata(null));

        /// <summary>
        /// SelectedCardProperty
        /// </summary>
        public static readonly DependencyProperty SelectedCardProperty = DependencyProperty.Register(
            "SelectedCard",
            typeof(object),
            typeof(CardGridView),
            new PropertyMetadata(null, SelectedCardPropertyChangedCallback));

        /// <summary>
        /// SelectedHeaderProperty
        /// </summary>
        public static readonly DependencyProperty SelectedHeaderProperty = DependencyProperty.Register(
            "SelectedHeader",
            typeof(string),
            typeof(CardGridView),
            new PropertyMetadata(null, SelectedHeaderPropertyChangedCallback));

        /// <summary>
        /// SelectedCellProperty
        /// </summary>
        public static readonly DependencyProperty SelectedCellProperty = DependencyProperty.Register(
            "SelectedCell",
            typeof(object),
            typeof(CardGridView),
            new PropertyMetadata(null, SelectedCellPropertyChangedCallback));
        
        /// <summary>
        /// DeleteCardCommandProperty
        /// </summary>
        public static readonly DependencyProperty DeleteCardCommandProperty = DependencyProperty.Register(
            "DeleteCardCommand",
            typeof(ICommand),
            typeof(CardGridView),
            new PropertyMetadata(null));

        /// <summary>
        /// DeleteColumnHeaderCommandProperty
        /// </summary>
        public static readonly DependencyProperty DeleteColumnHeaderCommandProperty = DependencyProperty.Register(
            "DeleteColumnHeaderCommand",
            typeof(ICommand),
            typeof(CardGridView),
            new PropertyMetadata(null));

        /// <summary>
        /// DeleteCellCommandProperty
        /// </summary>
        public static readonly DependencyProperty DeleteCellCommandProperty = DependencyProperty.Register(
            "DeleteCellCommand",
            typeof(ICommand),
            typeof(CardGridView),
            new PropertyMetadata(null));

        /// <summary>
        /// IsCardSelectionLinkedProperty
        /// </summary>
        public static readonly DependencyProperty IsCardSelectionLinkedProperty = DependencyProperty.Register(
            "IsCardSelectionLinked",
            typeof(bool),
            typeof(CardGridView),
            new PropertyMetadata(false));

        /// <summary>
        /// The grouping that CardGroup currently applies, kept so it can be removed from
        /// GroupDescriptors when CardGroup changes without touching other group descriptors.
        /// </summary>
        private GroupDescriptor cardGroupDescriptor;
        /// <summary>
        /// Last cell seen by GridViewOnSelectedCellsChanged; SetPreviousCellInfo deselects it when
        /// a different cell, or null from a card or header choice, replaces it.
        /// </summary>
        private GridViewCellInfo previousCellInfo;

        static CardGridView()
        {
            // Makes the default style be looked up under the CardGridView type key rather than the
            // base grid's.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(CardGridView), new FrameworkPropertyMetadata(typeof(CardGridView)));
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="CardGridView"/> class.
        /// </summary>
        public CardGridView()
        {
            // Both lists start empty, so lookups in the callbacks find no control until cards and
            // headers are added to them.
            this.CardControls = new List<CardControl>();
            this.ColumnHeaderControls = new List<ColumnHeaderControl>();
        }

        /// <summary>
        /// Gets or sets CardGroup
        /// </summary>
        public string CardGroup
        {
            get { return (string)GetValue(CardGroupProperty); }
            set { this.SetValue(CardGroupProperty, value); }
        }

        /// <summary>
        /// Gets or sets Header
        /// </summary>
        public string Header
        {
            get { return (string)GetValue(HeaderProperty); }
            set { this.SetValue(HeaderProperty, value); }
        }

        /// <summary>
        /// Gets or sets CardDataTemplate
        /// </summary>
        public DataTemplate CardDataTemplate
        {
            get { return (DataTemplate)GetValue(CardDataTemplateProperty); }
            set { this.SetValue(CardDataTemplateProperty, value); }
        }

        /// <summary>
        /// Gets or sets SelectedCardDataTemplate
        /// </summary>
        public DataTemplate SelectedCardDataTemplate
        {
            get { return (DataTemplate)GetValue(SelectedCardDataTemplateProperty); }
            set { this.SetValue(SelectedCardDataTemplateProperty, value); }
        }

        /// <summary>
        /// Gets or sets HighlightedGroup
        /// </summary>
        public IGroup HighlightedGroup
        {
            get { return (IGroup)GetValue(HighlightedGroupProperty); }
            set { this.SetValue(HighlightedGroupProperty, value); }
        }

        /// <summary>
        /// Gets or sets SelectedCard
        /// </summary>
        public object SelectedCard
        {
            get { return this.GetValue(SelectedCardProperty); }
            set { this.SetValue(SelectedCardProperty, value); }
        }

        /// <summary>
        /// Gets or sets SelectedHeader
        /// </summary>
        public string SelectedHeader
        {
            get { return (string)this.GetValue(SelectedHeaderProperty); }
            set { this.SetValue(SelectedHeaderProperty, value); }
        }

        /// <summary>
        /// Gets or sets SelectedCell
        /// </summary>
        public object SelectedCell
        {
            get { return this.GetValue(SelectedCellProperty); }
            set { this.SetValue(SelectedCellProperty, value); }
        }

        /// <summary>
        /// Gets or sets DeleteCardCommand
        /// </summary>
        public ICommand DeleteCardCommand
        {
            get { return (ICommand)GetValue(DeleteCardCommandProperty); }
            set { this.SetValue(DeleteCardCommandProperty, value); }
        }

        /// <summary>
        /// Gets or sets DeleteColumnHeaderCommand
        /// </summary>
        public ICommand DeleteColumnHeaderCommand
        {
            get { return (ICommand)GetValue(DeleteColumnHeaderCommandProperty); }
            set { this.SetValue(DeleteColumnHeaderCommandProperty, value); }
        }

        /// <summary>
        /// Gets or sets DeleteCellCommand
        /// </summary>
        public ICommand DeleteCellCommand
        {
            get { return (ICommand)GetValue(DeleteCellCommandProperty); }
            set { this.SetValue(DeleteCellCommandProperty, value); }
        }
        
        /// <summary>
        /// Gets or sets IsCardSelectionLinked
        /// </summary>
        public bool IsCardSelectionLinked
        {
            get { return (bool)GetValue(IsCardSelectionLinkedProperty); }
            set { this.SetValue(IsCardSelectionLinkedProperty, value); }
        }

        /// <summary>
        /// Gets a list of all current CardControls.
        /// </summary>
        internal List<CardControl> CardControls { get; private set; }

        /// <summary>
        /// Write-only entry point used when a card control is chosen; it turns the control into its
        /// group key.
        /// </summary>
        internal CardControl SelectedCardControl
        {
            set
            {
                ThrowHelper.ThrowIfArgumentNull(value, "value");

                //Note: In linkSelection mode items inside a card can be selected, we don't want to clear this in this case.
                if (!this.IsCardSelectionLinked || this.SelectionUnit != GridViewSelectionUnit.Mixed)
                {
                    // In linked Mixed mode the row selected inside the card must survive, so the
                    // grid selection is only cleared in the other cases.
                    this.ClearAllSelection();
                }

                // SetCurrentValue changes the effective value without replacing a binding on
                // SelectedCard, and raises SelectedCardPropertyChangedCallback, which checks the
                // matching card.
                this.SetCurrentValue(SelectedCardProperty, value.GroupDataContext.Key);
            }
        }

        /// <summary>
        /// Gets a list of all current ColumnHeaderControls.
        /// </summary>
        internal List<ColumnHeaderControl> ColumnHeaderControls { get; private set; }

        internal ColumnHeaderControl SelectedColumnHeaderControl
        {
            set
            {
                ThrowHelper.ThrowIfArgumentNull(value, "value");

                // The header is identified only by its display name, so
                // SelectedHeaderPropertyChangedCallback later finds the first header control with
                // that name.
                this.SetCurrentValue(SelectedHeaderProperty, value.HeaderContent.DisplayName);
            }
        }

        /// <inheritdoc/>
        protected override void OnItemsSourceChanged(object oldValue, object newValue)
        {
            // Keys, names and values from the old source would point at nothing in the new one, so
            // every kind of selection is reset here.
            base.OnItemsSourceChanged(oldValue, newValue);

            this.SelectedCard = null;
            this.SelectedHeader = null;
            this.SelectedCell = null;
            this.HighlightedGroup = null;
            this.ClearAllSelection();
        }

        /// <inheritdoc/>
        protected override GridViewColumn CreateColumnFromDefaultColumnDefinition(SCADASystem.IFieldDefinition definition)
        {
            var columnDef = base.CreateColumnFromDefaultColumnDefinition(definition);

            // Every generated column gets the grid's ColumnWidth and is read-only, so cards only
            // display values.
            columnDef.Width = this.ColumnWidth;
            columnDef.IsReadOnly = true;

            if (columnDef is GridViewBoundColumnBase valueColumn)
            {
                // Wrapping the name in HeaderContent lets header controls be matched to
                // SelectedHeader through HeaderContent.DisplayName.
                valueColumn.Header = new HeaderContent(definition.DisplayName);

                // The cell template is built in code: a ContentPresenter whose content is bound to
                // the column's data member.
                var factory = new FrameworkElementFactory(typeof(ContentPresenter));
                factory.SetValue(ContentPresenter.ContentProperty, new Binding(valueColumn.GetDataMemberName()));

                // The foreground is taken from the nearest ancestor ContentPresenter's
                // TextElement.Foreground, so the cell text follows the colour of its container,
                // for example when a card is checked.
                factory.SetValue(ForegroundProperty, new Binding("(TextElement.Foreground)") { RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(ContentPresenter), 1) });

                var cellTemplate = new DataTemplate { VisualTree = factory };
                // Sealing makes the template immutable before it is assigned as the column's cell
                // template.
                cellTemplate.Seal();
                columnDef.CellTemplate = cellTemplate;
            }

            return columnDef;
        }

        /// <inheritdoc/>
        protected override void GridViewOnSelectedCellsChanged(object sender, GridViewSelectedCellsChangedEventArgs args)
        {
            base.GridViewOnSelectedCellsChanged(sender, args);

            // Only the first added cell matters; when none were added, for example when cells were
            // only removed, the highlight is cleared and every other selection is left as it is.
            GridViewCellInfo cellInfo = args.AddedCells != null && args.AddedCells.Count > 0 ? args.AddedCells[0] : null;
            if (cellInfo == null)
            {
                this.HighlightedGroup = null;
                return;
            }

            // Records this cell and deselects the one recorded before it, if that one is
            // different.
            this.SetPreviousCellInfo(cellInfo);

            var item = cellInfo.Item;
            if (item != null)
            {
                // Highlights the group the clicked row belongs to.
                this.HighlightedGroup = this.FindGroupByItem(item);

                var valueColumn = cellInfo.Column as GridViewBoundColumnBase;
                // SelectedCell becomes the value under the column's binding path, e.g. a row with
                // Temp = 42 clicked in a column bound to "Temp" gives 42; a column that is not
                // bound gives null, which clears the selected cells through the callback.
                this.SelectedCell = valueColumn == null ? null : GetPropertyValue(item, valueColumn.DataMemberBinding.Path.Path);

                if (this.IsCardSelectionLinked)
                {
                    // The row's CardGroup property value is the key of its card, so setting it as
                    // SelectedCard makes the callback check that card.
                    this.SetCurrentValue(SelectedCardProperty, GetPropertyValue(item, this.CardGroup));
                }
                else if (this.SelectedCard != null)
                {
                    // When not linked, a card that is still checked is unchecked, because a cell
                    // and a card may not both be selected.
                    var cardControl = this.CardControls.FirstOrDefault(cc => cc.GroupDataContext.Key == this.SelectedCard);
                    if (cardControl != null)
                    {
                        // If a cell in a card is selected, remove the isChecked and set the SelectedCard to null
                        cardControl.IsChecked = false;
                        this.SetCurrentValue(SelectedCardProperty, null);
                    }
                }

                // Clear header if a cell is selected
                if (this.SelectedHeader != null)
                {
                    // The same rule applies to headers: a checked header with the selected name is
                    // unchecked and SelectedHeader is reset.
                    var columnHeaderControl = this.ColumnHeaderControls
                        .FirstOrDefault(cc => cc.HeaderContent != null && cc.HeaderContent.DisplayName == this.SelectedHeader);

                    if (columnHeaderControl != null)
                    {
                        // If a cell is selected, remove the isChecked and set the SelectedHeader to null
                        columnHeaderControl.IsChecked = false;
                        this.SetCurrentValue(SelectedHeaderProperty, null);
                    }
                }
            }
        }

        /// <summary>
        /// Turns a cell value back into a grid cell selection; null means clear the selected cells.
        /// </summary>
        private static void SelectedCellPropertyChangedCallback(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs dependencyPropertyChangedEventArgs)
        {
            var gridView = (CardGridView)dependencyObject;

            if (dependencyPropertyChangedEventArgs.NewValue == null)
            {
                gridView.SelectedCells.Clear();
                return;
            }

            // Only DictionaryToDynamic rows are searched. The first row in Items order that holds
            // the value wins, so if two rows both hold 42, the earlier row's cell is selected.
            foreach (var item in gridView.Items)
            {
                var dictionaryToDynamic = item as DictionaryToDynamic;
                if (dictionaryToDynamic == null)
                {
                    continue;
                }

                var propertyName = dictionaryToDynamic.GetPropertyNameForValue(dependencyPropertyChangedEventArgs.NewValue);
                if (propertyName == null)
                {
                    continue;
                }

                // The property name found for the value is used as the column key, so columns are
                // expected to be keyed by the same names as the row's properties.
                var gridViewColumn = gridView.Columns[propertyName];
                var gridViewCellInfo = new GridViewCellInfo(item, gridViewColumn, gridView);

                // Exactly one cell stays selected: the old selection is cleared before the found
                // cell is added.
                gridView.SelectedCells.Clear();
                gridView.SelectedCells.Add(gridViewCellInfo);

                // A cell selection excludes card and header selection; setting these to null runs
                // their callbacks, which find no control for a null key or name and so check
                // nothing.
                gridView.SelectedCard = null;
                gridView.SelectedHeader = null;

                // Stops at the first match; when no row holds the value, the existing cell
                // selection is left unchanged.
                return;
            }
        }

        private static void SelectedCardPropertyChangedCallback(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs args)
        {
            var gridView = dependencyObject as CardGridView;
            if (gridView == null)
            {
                return;
            }

            // Matching uses Equals on the group key, so value-equal keys such as equal strings or
            // numbers find the card.
            var cardControl = gridView.CardControls.FirstOrDefault(cc => cc.GroupDataContext.Key.Equals(args.NewValue));
            if (cardControl != null)
            {
                // Passing null deselects the remembered cell and forgets it, so the card is the
                // only highlighted thing.
                gridView.SetPreviousCellInfo(null);
                cardControl.IsChecked = true;
                // In linked Mixed mode the grid's selected row is kept inside the chosen card; if
                // it lies elsewhere, the card's first row is selected instead.
                if (gridView.IsCardSelectionLinked && gridView.SelectionUnit == GridViewSelectionUnit.Mixed)
                {
                    var items = cardControl.GroupDataContext.Items.OfType<object>();
                    if (!items.Contains(gridView.SelectedItem))
                    {
                        // Select the first item in the selected card.
                        gridView.SelectedItem = cardControl.GroupDataContext.Items.OfType<object>().First();
                    }
                }
            }
        }

        private static void SelectedHeaderPropertyChangedCallback(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs args)
        {
            var gridView = dependencyObject as CardGridView;
            if (gridView == null)
            {
                return;
            }

            // Headers are matched by display name; with duplicate names the first header control
            // in the list wins.
            var headerControl = gridView.ColumnHeaderControls.FirstOrDefault(cc => cc.HeaderContent != null && cc.HeaderContent.DisplayName == (string)args.NewValue);
            if (headerControl != null)
            {
                gridView.SetPreviousCellInfo(null);
                headerControl.IsChecked = true;
                // A header selection removes the remembered cell and all grid selection, so it is
                // never combined with a cell selection.
                gridView.ClearAllSelection();
            }
        }


        private static void CardGroupPropertyChangedCallback(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs args)
        {
            var gridView = dependencyObject as CardGridView;
            if (gridView == null)
            {
                return;
            }

            // CardGroup must not become null; the value is checked before the grouping is rebuilt.
            ThrowHelper.ThrowIfArgumentNull(args.NewValue, "value");

            // Setting the same member again keeps the existing descriptor instead of regrouping.
            if (object.Equals(args.OldValue, args.NewValue))
            {
                return;
            }

            gridView.UpdateCardGroupProperty((string)args.NewValue);
        }

        /// <summary>
        /// This value could be of any item type, and not just of a known type.
        /// Handle DynamicObjects and C# objects in this function.
        /// </summary>
        private static object GetPropertyValue(object item, string propertyName)
        {
            // Items may be dynamic rows or plain objects. Dynamic rows are read by name through
            // GetValue<object>; others through a public instance property found by reflection.
            var type = item.GetType();
            if (typeof(DynamicObject).IsAssignableFrom(type))
            {
                return ((DynamicObject)item).GetValue<object>(propertyName);
            }

            var property = type.GetProperty(propertyName, BindingFlags.GetProperty | BindingFlags.Public | BindingFlags.Instance);

            return property.GetValue(item);
        }

        /// <summary>
        /// Only acts when the cell actually changes. A repeated click on the same cell does
        /// nothing, and null deselects the stored cell and clears it.
        /// </summary>
        private void SetPreviousCellInfo(GridViewCellInfo cellInfo)
        {
            if (!Equals(this.previousCellInfo, cellInfo))
            {
                if (this.previousCellInfo != null)
                {
                    this.SetCellIsSelected(this.previousCellInfo, false);
                }
                this.previousCellInfo = cellInfo;
            }
        }

        /// <summary>
        /// Regroups the items by the given member. The new descriptor carries a SelectionFunction
        /// aggregate, and the previous card descriptor is removed before the new one is added, so
        /// only one card grouping is active at a time.
        /// </summary>
        private void UpdateCardGroupProperty(string newValue)
        {
            var descriptor = new GroupDescriptor { Member = newValue };
            descriptor.AggregateFunctions.Add(new SelectionFunction());

            if (this.cardGroupDescriptor != null)
            {
                this.GroupDescriptors.Remove(this.cardGroupDescriptor);
            }

            this.cardGroupDescriptor = descriptor;
            this.GroupDescriptors.Add(descriptor);
        }

        /// <summary>
        /// Wrapper class for the header content of this grid view.
        /// </summary>
        public sealed class HeaderContent
        {
            /// <summary>
            /// Carries a header's display name; this name is what SelectedHeader stores and what
            /// header controls are matched on.
            /// </summary>
            public HeaderContent(string displayName)
            {
                this.DisplayName = displayName;
            }

            /// <summary>
            /// Gets the display name of this header.
            /// </summary>
            public string DisplayName { get; private set; }
        }
    }
}
