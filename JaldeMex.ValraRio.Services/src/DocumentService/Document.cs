namespace JaldeMex.ValraRio.Services.DocumentService
{
    using System;
    using System.ComponentModel;
    using System.IO;
    using System.Linq;
    using System.Threading.Tasks;
    using Common.ThrowHelper;
    using global::ArchestrA.Visualization.Client.Application.View;
    using SCADASystem;

    /// <summary>
    /// Base for documents: holds the identity, the dirty flag and the interaction mode, and raises
    /// change notifications that DocumentManager listens to for "IsDirty".
    /// </summary>
    public abstract class Document : NotificationObject, IDocument
    {
        /// <summary>
        /// The service provider that provides context to the document and it's services.
        /// </summary>
        private readonly IServiceProvider serviceProvider;

        /// <summary>
        /// The identity used to uniquely identify this document.
        /// </summary>
        private IDocumentIdentity identity;

        /// <summary>
        /// A flag indicating whether there are unsaved changes or not.
        /// </summary>
        private bool isDirty;
        private string currentMode;
        private string displayName;

        protected Document(IDocumentIdentity identity, IServiceProvider serviceProvider)
        {
            ThrowHelper.ThrowIfArgumentNull(identity, "identity");
            ThrowHelper.ThrowIfArgumentNull(identity.Uri, "identity.Uri");
            ThrowHelper.ThrowIfArgumentNull(serviceProvider, "serviceProvider");

            this.identity = identity;
            this.serviceProvider = serviceProvider;
        }

        /// <summary>
        /// Triggered when the InteractionMode changes.
        /// </summary>
        public event EventHandler ModeChanged;

        public IDocumentIdentity Identity
        {
            get
            {
                return this.identity;
            }
            set
            {
                // Setting Identity always notifies, even with the same value, and passes the
                // previous identity to derived classes.
                var oldIdentity = this.identity;
                this.identity = value;
                this.OnIdentityChanged(oldIdentity);
            }
        }

        public bool IsDirty
        {
            get
            {
                return this.isDirty;
            }
            set
            {
                // PropertyChanged for IsDirty is raised only on a real change, which
                // DocumentManager relies on to recompute its combined flag.
                if (this.isDirty != value)
                {
                    this.isDirty = value;
                    this.OnIsDirtyChanged();
                }
            }
        }

        /// <summary>
        /// Gets the display name for this document. This is used primarily for an editor's 'Save As' menu dialog box.
        /// </summary>
        public string DisplayName
        {
            get
            {
                // An empty or unset display name falls back to the identity name, or to an empty
                // string when there is no identity.
                if (string.IsNullOrEmpty(this.displayName))
                {
                    if (this.Identity == null)
                    {
                        return string.Empty;
                    }

                    return this.Identity.Name;
                }

                return this.displayName;
            }

            protected set
            {
                this.displayName = value;
            }
        }

        public string CurrentMode
        {
            get
            {
                return this.currentMode;
            }

            set
            {
                // Derived classes can veto a mode switch through OnModeChanging; the value and
                // ModeChanged stay unchanged when it returns false.
                if (this.currentMode != value && this.OnModeChanging(value))
                {
                    this.currentMode = value;
                    this.OnModeChanged();
                }
            }
        }

        /// <summary>
        /// Gets the service provider.
        /// </summary>
        /// <value>The service provider.</value>
        protected IServiceProvider ServiceProvider
        {
            get { return this.serviceProvider; }
        }

        public abstract Task Open();

        public abstract Task<IError> Save();

        public abstract Task<IError> Discard();

        public abstract Task<IError> Export(Stream outputStream);

        public abstract Task<IError> Import(Stream inputStream);

        /// <summary>
        /// Determines whether the specified mode is allowed.
        /// </summary>
        /// <param name="newMode">A mode.</param>
        /// <returns>True if the mode is permitted.</returns>
        /// <exception cref="ArgumentOutOfRangeException">If the supplied mode is not one of the supported modes.</exception>
        public virtual bool IsModeAllowed(string newMode)
        {
            // An unsupported mode throws instead of returning false, so a true result is the only
            // possible return.
            ThrowHelper.ThrowIfArgumentOutOfRange(!this.Identity.Type.SupportedModes.Contains(newMode), "newMode");
            return true;
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }
        public virtual Task<IError> Validate()
        {
            // The default validation reports a new TorlerenError, which Save in DocumentService
            // checks for a success code before saving.
            return Task.FromResult<IError>(new TorlerenError());
        }

        protected virtual void Dispose(bool disposing)
        {
        }

        protected virtual void OnIsDirtyChanged()
        {
            this.RaisePropertyChanged(() => this.IsDirty);
        }

        protected virtual bool OnModeChanging(string newMode)
        {
            return true;
        }

        protected virtual void OnModeChanged()
        {
            this.ModeChanged.Raise(this);
        }

        protected virtual void OnIdentityChanged(IDocumentIdentity oldIdentity)
        {
            this.RaisePropertyChanged(() => this.Identity);
        }
    }
}
