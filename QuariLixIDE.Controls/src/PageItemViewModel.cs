namespace JaldeMex.ValraRio.Controls
{
    using System.Globalization;

    using JaldeMex.ValraRio.Services;
    using JaldeMex.Graphics.Browser;

    /// <summary>Defines a class that implements the view model for page name and properties.</summary>
    internal sealed class PageItemViewModel
    {
        private readonly IItemViewModel itemViewModel;

        /// <summary>Initializes a new instance of the <see cref="PageItemViewModel" /> class.</summary>
        /// <param name="itemViewModel">An instance of an object implementing <see cref="IItemViewModel" />.</param>
        public PageItemViewModel(IItemViewModel itemViewModel)
        {
            this.itemViewModel = itemViewModel;
        }

        /// <summary>Gets the last modified time of the page.</summary>
        [PropertyMetadata("General", 1110)]
        public string ModifiedTime
        {
            // The "G" format uses the user's current culture, so the text differs between
            // machines.
            get { return this.itemViewModel.ModifiedTime.ToString("G", CultureInfo.CurrentCulture); }
        }

        /// <summary>Gets the name of the template library.</summary>
        [PropertyMetadata("Template", 1120)]
        public string TemplateLibrary
        {
            get { return this.itemViewModel.TemplateLibrary; }
        }

        /// <summary>Gets the resolution of the template.</summary>
        [PropertyMetadata("Template", 1130)]
        public string Resolution
        {
            get { return this.itemViewModel.Resolution; }
        }

        /// <summary>Gets the name of the template.</summary>
        [PropertyMetadata("Template", 1140)]
        public string TemplateName
        {
            get { return this.itemViewModel.TemplateName; }
        }

        /// <summary>Gets a value indicating whether the graphic has a visible titlebar.</summary>
        [PropertyMetadata("Template", 1150)]
        public bool? Titlebar
        {
            get { return this.itemViewModel.Titlebar; }
        }

        /// <summary>Gets the graphic width string.</summary>
        [PropertyMetadata("Appearance", 1160)]
        public string Width
        {
            get { return this.itemViewModel.Width.ToString(CultureInfo.CurrentCulture); }
        }

        /// <summary>Gets the graphic height string.</summary>
        [PropertyMetadata("Appearance", 1170)]
        public string Height
        {
            get { return this.itemViewModel.Height.ToString(CultureInfo.CurrentCulture); }
        }
    }
}
