using System;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Runtime.CompilerServices;

namespace JaldeMex.CtDraw.Composition
{
    /// <summary>
    /// The model that is the DataContext for ModifyParametersWindow.
    /// </summary>
    public class ModifyParametersViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Raised when a property value changes
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        private string title;
        private string templateIdInfo;
        private ParametersViewModel parametersViewModel;

        /// <summary>
        /// Initializes a new instance of the ModifyParametersViewModel class.
        /// </summary>
        public ModifyParametersViewModel(Guid templateId, string templateName, ParametersViewModel parametersViewModel) : base()
        {
            // The heading resource is a format string, and the template name fills its
            // placeholder.
            this.title = string.Format(Resources.ModifyParametersWindow_Heading_Label_Format, templateName);
            // The "B" format gives the GUID in braces. The invariant culture keeps the text the
            // same on every locale.
            this.templateIdInfo = templateId.ToString("B", CultureInfo.InvariantCulture);
            this.parametersViewModel = parametersViewModel;
        }

        /// <summary>
        /// Raise PropertyChanged event
        /// </summary>
        /// <param name="propertyName">the property that has changed</param>
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Gets or sets Title.
        /// </summary>
        public string Title
        {
            get
            {
                return this.title;
            }

            set
            {
                if (this.title != value)
                {
                    this.title = value;
                    this.OnPropertyChanged("Title");
                }
            }
        }

        /// <summary>
        /// Gets or sets TemplateId.
        /// </summary>
        public string TemplateId
        {
            get
            {
                return this.templateIdInfo;
            }

            set
            {
                if (this.templateIdInfo != value)
                {
                    this.templateIdInfo = value;
                    this.OnPropertyChanged("TemplateId");
                }
            }
        }

        /// <summary>
        /// Gets or sets the parametersViewModel.
        /// </summary>
        public ParametersViewModel ParametersViewModel
        {
            get
            {
                return this.parametersViewModel;
            }

            // The setter is private, so the window's subscription to this instance in its
            // constructor stays valid for the dialog's lifetime.
            private set
            {
                if (this.parametersViewModel == value)
                {
                    return;
                }

                this.parametersViewModel = value;
                this.OnPropertyChanged("ParametersViewModel");
            }
        }
    }
}
