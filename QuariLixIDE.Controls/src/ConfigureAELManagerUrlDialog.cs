namespace JaldeMex.ValraRio.Controls
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.Text.RegularExpressions;
    using JaldeMex.ValraRio.Services;
    using JaldeMex.Common.DialogService;

    /// <summary>
    /// Represents a dialog for configuring AEL Manager url.
    /// </summary>
    public class ConfigureAELManagerUrlDialog : BusyModalDialogBase, IConfigureAELManagerUrl
    {
        private readonly IServiceProvider serviceProvider;
        private string aelManagerUrl;
        private string aelManagerUrlfromIni;

        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "Disposed by base class")]
        /// <summary>
        /// Initializes a new instance of the <see cref="ConfigureAELManagerUrlDialog"/> class.
        /// </summary>
        public ConfigureAELManagerUrlDialog(IServiceProvider serviceProvider)
           : base(true)
        {
            this.serviceProvider = serviceProvider;
            // This first read and assignment is overwritten two lines later; only the
            // empty-default read below decides the value.
            this.aelManagerUrl = (this.serviceProvider.GetService(typeof(IAsbClientManager)) as IAsbClientManager).IniFile.GetString("General", "AELManagerUrl", "http://localhost/AELicenseManager");
            this.aelManagerUrlfromIni = (this.serviceProvider.GetService(typeof(IAsbClientManager)) as IAsbClientManager).IniFile.GetString("General", "AELManagerUrl", string.Empty);
            // A missing or whitespace-only ini value falls back to the local default address;
            // aelManagerUrlfromIni keeps the raw value so an unchanged URL can be detected.
            this.aelManagerUrl = string.IsNullOrWhiteSpace(this.aelManagerUrlfromIni) ? "http://localhost/AELicenseManager" : this.aelManagerUrlfromIni;
        }

        /// <inheritdoc/>
        public override string Title => Resources.Configure_AEL_DialogTitle;

        /// <summary>
        /// Gets or sets the AEL manager url.
        /// </summary>
        public string AELManagerUrl
        {
            get { return this.aelManagerUrl; }
            set
            {
                this.aelManagerUrl = value;
                // Every derived flag depends on this value, so each one is re-raised for the
                // bindings.
                this.RaisePropertyChanged(nameof(this.IsUrlEntered));
                this.RaisePropertyChanged(nameof(this.IsUrlInvalid));
                this.RaisePropertyChanged(nameof(this.IsOkEnabled));
            }
        }

        /// <summary>
        /// Gets a value indicating whether url is entered or not.
        /// </summary>
        public bool IsUrlEntered => !string.IsNullOrEmpty(this.aelManagerUrl) && this.aelManagerUrl.Length > 0;

        /// <summary>
        /// Gets a value indicating whether url is invalid or not.
        /// </summary>
        public bool IsUrlInvalid => !Regex.IsMatch(this.AELManagerUrl, "^(ht)tp(s?)\\:\\/\\/[0-9a-zA-Z]([-.\\w]*]?[0-9a-zA-Z])*(:(0-9)*)*(\\/?)([a-zA-Z0-9\\-\\.\\?\\,\\'\\/\\\\\\+&%\\$#_]*)?\\/(?i)aeLicenseManager(?-i)$");

        /// <summary>
        /// Gets a value indicating whether ok button is enabled or not.
        /// </summary>
        public bool IsOkEnabled => this.IsUrlEntered && !this.IsUrlInvalid && !string.Equals(this.aelManagerUrlfromIni, this.aelManagerUrl, StringComparison.OrdinalIgnoreCase) ;

        /// <inheritdoc/>
        public override IEnumerable<DialogResponseButton> ResponseButtons => new[]
        {
            new DialogResponseButton(id: "OkButton", clickAction: this.OkAction)
            {
                Text = Resources.Update_ButtonText,
                IsEnabledProperty = nameof(this.IsOkEnabled),
            },
            new DialogResponseButton(id: "CancelButton"),
        };

        /// <summary>
        /// Writes the entered URL to the General section of the ini file and returns true so the
        /// dialog closes.
        /// </summary>
        private bool OkAction()
        {
            (this.serviceProvider.GetService(typeof(IAsbClientManager)) as IAsbClientManager).IniFile.SetString("General", "AELManagerUrl", this.AELManagerUrl);
            // The OK button is enabled only for a non-empty, pattern-matching URL that differs,
            // ignoring case, from the ini value.
            return true;
        }
    }
}
