// Stand-in for the IDE host program (ArchestrA.Visualization.Client.Application.View.App and AcfWindow): loads
// the plug-in assemblies' MEF exports, exports itself as "app", creates the prioritized services and every
// exported IExtension, and hands them out by contract type.
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.ComponentModel.Composition.Primitives;
using System.Linq;
using System.Reflection;
using System.Windows;

namespace ArchestrA.Visualization.Client.Application.View
{
    public class App
    {
        private static readonly List<App> apps = new List<App>();
        private readonly List<object> serviceInstances = new List<object>();
        private CompositionContainer container;

        public App()
        {
            lock (apps)
            {
                apps.Add(this);
            }
        }

        /// <summary>
        /// The main window of the UI thread (set by the host when it shows its window); kept as object so that the
        /// class loads where WPF is absent.
        /// </summary>
        [ThreadStatic]
        private static object threadMainWindow;

        public static Window ThreadMainWindow
        {
            get { return (Window)threadMainWindow; }
            set { threadMainWindow = value; }
        }

        public static IEnumerable<App> Apps
        {
            get { lock (apps) { return apps.ToList(); } }
        }

        public event EventHandler AppLoaded;

        public event EventHandler WindowShown;

        public event EventHandler WindowClosed;

        public IEnumerable<object> ServiceInstances
        {
            get { lock (this.serviceInstances) { return this.serviceInstances.ToList(); } }
        }

        /// <summary>The app whose window holds the element (there is one app per UI thread).</summary>
        public static App GetApp(object element)
        {
            return GetApp();
        }

        public static App GetApp()
        {
            lock (apps)
            {
                return apps.LastOrDefault();
            }
        }

        /// <summary>Loads the plug-in assemblies as the host does and creates their services.</summary>
        public void Startup(params Assembly[] pluginAssemblies)
        {
            var catalog = new AggregateCatalog(pluginAssemblies.Select(a => new AssemblyCatalog(a)));
            this.container = new CompositionContainer(catalog, CompositionOptions.DisableSilentRejection);
            var batch = new CompositionBatch();
            batch.AddExportedValue("app", this);
            this.container.Compose(batch);
            this.RegisterService(new ShowContentService());

            // Prioritized services first (highest priority first), then every other exported extension.
            var prioritized = catalog.Parts
                .Select(p => new { Part = p, Type = ReflectionModelType(p) })
                .Where(p => p.Type != null)
                .Select(p => new { p.Part, p.Type, Priority = p.Type.GetCustomAttribute<PrioritizedInstantiatedServiceAttribute>() })
                .Where(p => p.Priority != null)
                .OrderByDescending(p => p.Priority.Priority);
            foreach (var part in prioritized)
            {
                foreach (var export in part.Part.ExportDefinitions)
                {
                    var import = new ContractBasedImportDefinition(export.ContractName, null, null, ImportCardinality.ZeroOrMore, false, false, CreationPolicy.Any);
                    foreach (var created in this.container.GetExports(import))
                    {
                        this.AddService(created.Value);
                    }
                }
            }

            foreach (var extension in this.container.GetExportedValues<IExtension>())
            {
                this.AddService(extension);
            }

            foreach (var extension in this.ServiceInstances.OfType<IInitializableExtension>())
            {
                extension.Initialize();
            }

            this.AppLoaded?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>Adds an already created service to the container under its own type and its interfaces.</summary>
        public void RegisterService(object service)
        {
            var batch = new CompositionBatch();
            foreach (var type in new[] { service.GetType() }.Concat(service.GetType().GetInterfaces()))
            {
                if (this.GetService(type) == null)
                {
                    batch.AddExport(new Export(AttributedModelServices.GetContractName(type), new Dictionary<string, object> { { "ExportTypeIdentity", AttributedModelServices.GetTypeIdentity(type) } }, () => service));
                }
            }

            this.container.Compose(batch);
            this.AddService(service);
        }

        public object GetService(Type serviceType)
        {
            var instance = this.ServiceInstances.FirstOrDefault(serviceType.IsInstanceOfType);
            if (instance != null || this.container == null)
            {
                return instance;
            }

            return this.container.GetExports(serviceType, null, null).Select(e => e.Value).FirstOrDefault();
        }

        public void OnWindowShown(Window window)
        {
            this.WindowShown?.Invoke(window, EventArgs.Empty);
        }

        public void OnWindowClosed(Window window)
        {
            this.WindowClosed?.Invoke(window, EventArgs.Empty);
        }

        private void AddService(object service)
        {
            lock (this.serviceInstances)
            {
                if (!this.serviceInstances.Contains(service))
                {
                    this.serviceInstances.Add(service);
                }
            }
        }

        private static Type ReflectionModelType(ComposablePartDefinition part)
        {
            var lazyType = System.ComponentModel.Composition.ReflectionModel.ReflectionModelServices.GetPartType(part);
            return lazyType?.Value;
        }
    }

    /// <summary>The host's window class.</summary>
    public class AcfWindow : Window
    {
        private WindowState previousState = WindowState.Normal;

        public void SetWindowState(WindowState state)
        {
            this.WindowState = state;
        }

        /// <summary>Applies a layout state; Previous goes back to the state before the window was maximized or minimized.</summary>
        public void SetWindowState(ArchestrA.Visualization.Layout.Model.LayoutState state)
        {
            switch (state)
            {
                case ArchestrA.Visualization.Layout.Model.LayoutState.Maximized:
                    this.previousState = this.WindowState == WindowState.Minimized ? this.previousState : this.WindowState;
                    this.WindowState = WindowState.Maximized;
                    break;
                case ArchestrA.Visualization.Layout.Model.LayoutState.Minimized:
                    this.previousState = this.WindowState == WindowState.Minimized ? this.previousState : this.WindowState;
                    this.WindowState = WindowState.Minimized;
                    break;
                case ArchestrA.Visualization.Layout.Model.LayoutState.Previous:
                    this.WindowState = this.previousState == WindowState.Maximized && this.WindowState == WindowState.Maximized ? WindowState.Normal : this.previousState;
                    break;
                default:
                    this.WindowState = WindowState.Normal;
                    break;
            }
        }
    }
}

namespace ArchestrA.Visualization.Layout.Model
{
    /// <summary>The states a host window's layout can be put in.</summary>
    public enum LayoutState
    {
        Normal,
        Maximized,
        Minimized,
        Previous
    }
}
