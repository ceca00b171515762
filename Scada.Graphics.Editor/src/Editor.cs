/*
 * Wraps a graphic editor window for one object. Open asks the repository for a configuration site,
 * creates the hosting form and editor site, and registers proxy services on the form's own service
 * manager before initializing the editor. It then hooks form and repository events, sizes the
 * window against the parent's screen and sets the title. The title is rebuilt when the form text
 * changes, on rename and on folder renames. OnFormClosed raises Closed, unhooks handlers and drops
 * the form, while Dispose releases the editor site and graphics proxy. Members that touch the form
 * need a successful Open first.
 */
namespace JaldeMex.Graphics.Editor
{
    using System;
    using System.Drawing;
    using System.Globalization;
    using System.Linq;
    using System.Runtime.InteropServices;
    using ArchestrA.Configuration;
    using ArchestrA.Configuration.GalaxyGraphics;
    using ArchestrA.Core;
    using ArchestrA.IDE.Extensibility;
    using ArchestrA.Visualization.GraphicEditor;
    using ArchestrA.Visualization.GraphicFileDBProvider.Interfaces;
    using ArchestrA.Visualization.GraphicLibrary;
    using ArchestrA.Visualization.GraphicLibrary.Interfaces;
    using ArchestrA.Visualization.GraphicLibraryInternal;
    using Common;

    internal sealed class Editor : IEditor
    {
        /// <summary>
        /// The icon is read once, on first use, from the executing assembly's file and is shared by
        /// every editor.
        /// </summary>
        private static readonly Lazy<Icon> icon = new Lazy<Icon>(() => Icon.ExtractAssociatedIcon(System.Reflection.Assembly.GetExecutingAssembly().Location));

        private readonly IGalaxyRepository repository;
        private readonly IServiceProvider serviceProvider;

        private IGraphicEditorSite editorSite;
        private System.Windows.Forms.Form form;
        private GalaxyGraphicsProxy graphicsProxy;

        /// <summary>
        /// This runs before any Editor is created, so the graphic container namespace is set before
        /// a form is built.
        /// </summary>
        static Editor()
        {
            aaGraphicContainer.AppNamespace = DefaultNamespaces.ArchestraNameSpace;
        }

        internal Editor(ObjectDetails objectInfo, IGalaxyRepository repository, IServiceProvider serviceProvider)
        {
            this.ObjectInfo = objectInfo;
            this.repository = repository;
            this.serviceProvider = serviceProvider;
        }

        public event EventHandler Closed;

        public string Project => this.repository.Project;

        /// <summary>
        /// Gets information obout the object being edited.
        /// </summary>
        public ObjectDetails ObjectInfo { get; private set; }

        /// <summary>
        /// A form window that is disabled is taken to mean a modal dialog is blocking it; with no
        /// open form the result is false.
        /// </summary>
        public bool HasModalDialog => this.form != null && !NativeMethods.IsWindowEnabled(this.form.Handle);

        public bool IsDirty => this.GraphicEditor.IsDirty;

        private string ObjectPath { get; set; }

        /// <summary>
        /// The cast only works between a successful Open and the form closing, because the form is
        /// null before and after.
        /// </summary>
        private IGraphicEditor GraphicEditor => (IGraphicEditor)this.form;

        public bool Open(bool readOnly, bool showAndActivate)
        {
            IConfigurationEditorSite3 configEditorSite = this.repository.GetConfigEditorSite(this.ObjectInfo.Id, readOnly);
            // Returning here leaves no form, so members that use the form will fail on this
            // instance.
            if (configEditorSite is null)
                return false;

            var hostForm = new aaGraphicEditorForm { EditorFormLaunchPoint = aaEditorFormLaunchPoint.StandAlone, StartPosition = System.Windows.Forms.FormStartPosition.Manual };
            this.form = hostForm;

            var editorManager = this.serviceProvider.GetService<IEditorManager>();
            this.editorSite = editorManager.CreateGraphicEditorSite(this.ObjectInfo, readOnly, this.form, this.repository, configEditorSite);

            // There are a number of critical services that the GraphicEditor depends on. 
            // These services must be added to the editor to replace the ones Torleren is using.
            var bootstrapServiceProvider = (IaaServiceManager)hostForm.Services;

            // The proxy is kept in a field so Dispose can release it, and the same instance is
            // given to the configuration proxy.
            this.graphicsProxy = new GalaxyGraphicsProxy(this.serviceProvider, this.Project);
            bootstrapServiceProvider.RegisterService(typeof(IaaGalaxyGraphics), this.graphicsProxy);
            bootstrapServiceProvider.RegisterService(typeof(IaaGalaxyConfiguration), new GalaxyConfigProxy(this.repository, this.graphicsProxy));
            bootstrapServiceProvider.RegisterService(typeof(ITagProviderFactory), new TagProvider(this.serviceProvider));

            // Data and locale services come from the active project's repository, which can differ
            // from the repository of the edited object.
            var activeProject = this.serviceProvider.GetService<IActiveProjectManager>().ActiveProject;
            var activeRepository = this.serviceProvider.GetService<IGalaxyRepositoryFactory>().GetRepository(activeProject);

            bootstrapServiceProvider.RegisterService(typeof(IaaGalaxyData), new GalaxyDataProxy(activeRepository));
            bootstrapServiceProvider.RegisterService(typeof(IGalaxyLocaleConfiguration), activeRepository.GetService(typeof(IGalaxyLocaleConfiguration)));

            // Only IO and access errors turn into a false result; other exceptions propagate. The
            // registered proxies stay in place until Dispose.
            try
            {
                this.GraphicEditor.Initialize(string.Empty, GraphicType.Graphic, this.editorSite);
            }
            catch (Exception ex) when (ex is System.IO.IOException || ex is UnauthorizedAccessException)
            {
                return false;
            }

            // Handlers are attached only after initialization succeeds, and OnFormClosed detaches
            // them again.
            this.form.FormClosed += this.OnFormClosed;
            this.form.TextChanged += this.OnFormTextChanged;

            this.repository.FolderChanged += this.OnFolderRenamed;

            var aigCustomization = new Implementation.AIGCustomization(this.serviceProvider, hostForm);
            aigCustomization.Customize();

            var parentHandle = this.serviceProvider.GetService<IParentWindowProvider>().WindowHandle;

            // The working area of the parent's screen is used, or the primary screen when there is
            // no parent. For a 1920 by 1040 area at 0,0 the bounds are X 240, Y 130, width 1440,
            // height 780, which centers the form at three quarters size.
            var screenRect = (parentHandle != IntPtr.Zero ? System.Windows.Forms.Screen.FromHandle(parentHandle) : System.Windows.Forms.Screen.PrimaryScreen).WorkingArea;
            this.form.SetBounds(screenRect.X + screenRect.Width / 8, screenRect.Y + screenRect.Height / 8, screenRect.Width * 3 / 4, screenRect.Height * 3 / 4);
            this.form.WindowState = GetInitialWindowState(parentHandle);

            // The path must be computed before the title is set, because the title includes it.
            this.UpdateObjectPath();

            this.form.Icon = icon.Value;
            // Called directly so the title is set now, not only when the text later changes.
            this.OnFormTextChanged(this.form, EventArgs.Empty);

            if (showAndActivate)
                this.ShowAndActivate();

            return true;
        }

        public void ShowAndActivate()
        {
            if (this.form.WindowState == System.Windows.Forms.FormWindowState.Minimized)
                NativeMethods.ShowWindow(this.form.Handle, NativeMethods.SW_RESTORE);

            this.form.Show();
            this.form.Activate();
        }

        /// <summary>
        /// Discard any unsaved changes and close the editor.
        /// </summary>
        public void Close()
        {
            this.GraphicEditor.ClearEditorDirtyState();
            this.form.Visible = false; // prevents the user from being asked if they want to save
            this.form.Close();
        }

        public void SaveAndClose()
        {
            var editorForm = (aaGraphicEditorForm)this.form;
            editorForm.ExecuteCommand(aaCommandType.SaveAndClose);
        }

        public void Dispose()
        {
            // Disposing neither closes the form nor unhooks its events; that happens in
            // OnFormClosed.
            if (this.editorSite is IDisposable disposableSite)
                disposableSite.Dispose();

            this.editorSite = null;

            if (this.graphicsProxy != null)
            {
                this.graphicsProxy.Dispose();
                this.graphicsProxy = null;
            }
        }

        public void OnRenamed(string name)
        {
            // The folder and id are kept and only the name changes; the title is then rebuilt,
            // which requires an open form.
            this.ObjectInfo = new ObjectDetails(name, this.ObjectInfo.FolderId, this.ObjectInfo.Id);
            this.OnFormTextChanged(null, null);
        }

        /// <summary>
        /// Marks the graphic as having changes that need to be saved.
        /// </summary>
        public void MakeDirty()
        {
            var editorForm = (aaGraphicEditorForm)this.form;
            var description = editorForm.RootContainer.Description;
            // Assigning a different value and then the original one leaves the description
            // unchanged while still going through the container's change handling.
            editorForm.RootContainer.Description = "_temporary_description";
            editorForm.RootContainer.Description = description;
        }

        /// <summary>
        /// Gets the initial state that the Graphic Editor form should have, as per the
        /// state of the specified <paramref name="handle"/>.
        /// </summary>
        /// <param name="handle">The handle to the windows form that will be parenting the Graphic Editor.</param>
        /// <returns>This method determines whether or not the specified <paramref name="handle"/> is
        /// maximized or minimized, then infers what the initial state of the Graphic Editor form should be.</returns>
        private static System.Windows.Forms.FormWindowState GetInitialWindowState(IntPtr handle)
        {
            if (handle != IntPtr.Zero)
            {
                var windowPlacement = new NativeMethods.WINDOWPLACEMENT();
                // GetWindowPlacement requires the length field to hold the structure size before
                // the call.
                windowPlacement.length = (uint)Marshal.SizeOf(windowPlacement);
                NativeMethods.GetWindowPlacement(handle, ref windowPlacement);

                // A maximized parent, or a minimized one that restores to maximized, opens the
                // editor maximized; every other case, including no parent, gives Normal.
                if (windowPlacement.showCmd == NativeMethods.SW_SHOWMAXIMIZED || (windowPlacement.showCmd == NativeMethods.SW_SHOWMINIMIZED &&
                                                                                (windowPlacement.flags & NativeMethods.WPF_RESTORETOMAXIMIZED) != 0))
                {
                    return System.Windows.Forms.FormWindowState.Maximized;
                }
            }

            return System.Windows.Forms.FormWindowState.Normal;
        }

        private void OnFormTextChanged(object sender, EventArgs e)
        {
            // The title format takes the name, the path, the application title and an asterisk
            // when there are unsaved changes.
            this.form.Text = string.Format(CultureInfo.CurrentCulture, Resources.Strings.Editor_Title, this.ObjectInfo.Name, this.ObjectPath, Resources.Strings.Application_Title, this.GraphicEditor.IsDirty ? "*" : string.Empty);
        }

        private void OnFormClosed(object sender, System.Windows.Forms.FormClosedEventArgs e)
        {
            // Closed is raised before the form is dropped, so handlers still see the editor in its
            // open state.
            this.Closed?.Invoke(this, e);

            this.form.FormClosed -= this.OnFormClosed;
            this.form.TextChanged -= this.OnFormTextChanged;
            this.form = null;

            this.repository.FolderChanged -= this.OnFolderRenamed;
        }

        private void OnFolderRenamed(object sender, GalaxyChangedEventArgs e)
        {
            // Only folder renames can change the displayed path; other repository changes are
            // ignored.
            if (e.Changes.Any(c => c.ChangeType == GalaxyChangeType.FolderRenamed))
            {
                this.UpdateObjectPath();
                this.OnFormTextChanged(null, null);
            }
        }

        private void UpdateObjectPath()
        {
            this.ObjectPath = this.Project;

            // A folder id of zero leaves the path as the project name alone. With project P and
            // folder A\B the path becomes "P ▸ A ▸ B"; a null folder name also leaves only the
            // project.
            if (this.ObjectInfo.FolderId != 0)
            {
                var folderFullName = this.repository.GetFolderFullName(this.ObjectInfo.FolderId);
                if (folderFullName != null)
                {
                    this.ObjectPath += " ▸ " + folderFullName.Replace('\\'.ToString(), " ▸ ");
                }
            }
        }
    }
}
