/*
 * Base for radio-button items that attach themselves to the nearest CardGridView ancestor. On
 * Loaded the item finds that ancestor and stores it as its owner. The owner setter calls the
 * subclass hooks for leaving the old grid and joining the new one. It also swaps event handlers,
 * so an owned item waits for Unloaded and an unowned one waits for Loaded. Turning IsChecked on
 * while owned reports the selection to the grid through OnUpdateParentSelection.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using JaldeMex.ValraRio.Controls.View;

namespace JaldeMex.ValraRio.Controls.GridControls
{
    public abstract class CardGridSelection : RadioButton
    {
        private CardGridView _owningCardGridView;

        protected CardGridSelection()
        {
            Loaded += OnLoaded;
        }

        static CardGridSelection()
        {
            // Gives IsChecked its own metadata for this type: default false, two-way binding by
            // default, journaled, and the change callback below.
            IsCheckedProperty.AddOwner(
                typeof(CardGridSelection),
                new FrameworkPropertyMetadata(
                    false,
                    FrameworkPropertyMetadataOptions.BindsTwoWayByDefault | FrameworkPropertyMetadataOptions.Journal,
                    IsCheckedPropertyChangedCallback));
        }

        private static void IsCheckedPropertyChangedCallback(DependencyObject dependencyObject,
            DependencyPropertyChangedEventArgs args)
        {
            var control = (CardGridSelection) dependencyObject;

            var newValue = (bool) args.NewValue;

            // A check made before an owner is found is not reported; OnAddingToParent compares
            // against the grid's selection instead.
            if (newValue && control.OwningCardGridView != null)
            {
                control.OnUpdateParentSelection();
            }
        }

        public CardGridView OwningCardGridView
        {
            get => _owningCardGridView;
            private set
            {
                // Loaded is subscribed again so that a later reload attaches the item once more.
                if (_owningCardGridView != null)
                {
                    Loaded += OnLoaded;
                    Unloaded -= OnUnloaded;

                    // Runs while the field still holds the old grid, so subclasses remove
                    // themselves from that grid's list.
                    OnRemovingFromParent(_owningCardGridView);
                }

                _owningCardGridView = value;

                if (_owningCardGridView != null)
                {
                    // Runs after the field is set, so hooks reading OwningCardGridView see the new
                    // grid and any check they make is reported.
                    OnAddingToParent(_owningCardGridView);

                    Unloaded += OnUnloaded;
                    Loaded -= OnLoaded;
                }
            }
        }

        private void OnLoaded(object sender, RoutedEventArgs routedEventArgs)
        {
            // If no ancestor is found, the owner stays null, no hook runs, and the item keeps
            // listening for Loaded.
            var owningCardGridView = this.FindVisualAncestor<CardGridView>();

            OwningCardGridView = owningCardGridView;
        }

        private void OnUnloaded(object sender, RoutedEventArgs routedEventArgs)
        {
            OwningCardGridView = null;
        }

        protected abstract void OnAddingToParent(CardGridView cardGridView);

        protected abstract void OnRemovingFromParent(CardGridView cardGridView);

        protected abstract void OnUpdateParentSelection();
    }
}
