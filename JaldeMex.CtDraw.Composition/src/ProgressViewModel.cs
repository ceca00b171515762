/*
 * Holds the bindable state of one progress indicator and updates it through IProgress. Percent,
 * context and visibility arrive through the interface. Label is rebuilt from the context whenever
 * it changes, and PercentageText is rebuilt from the percent. Each property raises PropertyChanged
 * only when its value actually changes, so repeating an identical update sends no notification.
 */
using System.ComponentModel;
using System.Windows;

namespace JaldeMex.CtDraw.Composition
{
    public sealed class ProgressViewModel : INotifyPropertyChanged, IProgress
    {
        private const string PercentageSymbol = "%";

        /// <summary>
        /// Label shown while there is no context; labelWithContext is a format string whose {0}
        /// receives the context text.
        /// </summary>
        private readonly string defaultLabel;

        private readonly string labelWithContext;

        private int percent;

        private string context;

        private string label;

        private string percentageText;

        private Visibility visibility;

        public ProgressViewModel(string defaultLabel, string labelWithContext)
        {
            this.defaultLabel = defaultLabel;
            this.labelWithContext = labelWithContext;

            // A new instance starts at 0 percent with no context, so it shows the default label
            // and "0%" and is visible.
            PercentageValue = 0;
            this.context = null;
            GenerateLabel();
            GeneratePercentageText();
            this.visibility = Visibility.Visible;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public string Label
        {
            get
            {
                return this.label;
            }
            set
            {
                if (this.label != value)
                {
                    this.label = value;
                    OnPropertyChanged();
                }
            }
        }

        public string PercentageText
        {
            get
            {
                return this.percentageText;
            }
            set
            {
                if (this.percentageText != value)
                {
                    this.percentageText = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Setting this directly leaves PercentageText unchanged; only SetProgress and Reset
        /// regenerate the text.
        /// </summary>
        public int PercentageValue
        {
            get
            {
                return this.percent;
            }
            set
            {
                if (this.percent != value)
                {
                    this.percent = value;
                    OnPropertyChanged();
                }
            }
        }

        public Visibility Visibility
        {
            get
            {
                return this.visibility;
            }
            set
            {
                if (this.visibility != value)
                {
                    this.visibility = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Clamps to the range 0 to 100 before storing, so -5 becomes 0 and 150 becomes 100; a
        /// value of 42 yields the text "42%".
        /// </summary>
        void IProgress.SetProgress(int percent)
        {
            int newValue = percent;

            if (newValue < 0)
            {
                newValue = 0;
            }
            else if (newValue > 100)
            {
                newValue = 100;
            }

            PercentageValue = newValue;
            GeneratePercentageText();
        }

        /// <summary>
        /// A null text restores the default label; any other text, even an empty one, is formatted
        /// into labelWithContext.
        /// </summary>
        void IProgress.SetContext(string text)
        {
            this.context = text;
            GenerateLabel();
        }

        void IProgress.SetVisible(bool isVisible)
        {
            this.Visibility = isVisible ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Clears the context and percent but leaves Visibility as it was.
        /// </summary>
        void IProgress.Reset()
        {
            this.context = null;
            PercentageValue = 0;
            GenerateLabel();
            GeneratePercentageText();
        }

        private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private void GenerateLabel()
        {
            if (this.context == null)
            {
                this.Label = this.defaultLabel;
                return;
            }

            // With labelWithContext "Updating {0}" and context "Sheet1", Label becomes "Updating
            // Sheet1".
            this.Label = string.Format(this.labelWithContext, this.context);
        }

        private void GeneratePercentageText()
        {
            this.PercentageText = $"{this.PercentageValue}{PercentageSymbol}";
        }
    }
}
