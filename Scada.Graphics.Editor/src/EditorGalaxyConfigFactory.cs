namespace JaldeMex.Graphics.Editor
{
    using System;
    using ArchestrA.IDE.Extensibility;
    using ArchestrA.Visualization.GraphicFileDBProvider.Interfaces;
    using ArchestrA.Visualization.GraphicLibraryInternal;
    using Common;

    /// <summary>
    /// Represents an <see cref="IaaGalaxyConfigFactory"/> object that is able to register <see cref="IaaGalaxyGraphics"/>
    /// and <see cref="ISymbolValidator"/> services.
    /// </summary>
    public sealed class EditorGalaxyConfigFactory : GalaxyConfigFactory
    {
        private readonly IServiceProvider serviceProvider;

        /// <summary>
        /// Initializes a new instance of the <see cref="EditorGalaxyConfigFactory"/> class.
        /// </summary>
        /// <param name="serviceProvider">The <see cref="IServiceProvider"/> to load dependencies from.</param>
        public EditorGalaxyConfigFactory(IServiceProvider serviceProvider)
        {
            this.serviceProvider = serviceProvider;
        }

        /// <summary>
        /// Registers the necessary services with the <see cref="ArchestrA.IDE.Extensibility.IaaServiceProvider"/>.
        /// </summary>
        /// <param name="aaServiceProvider">The target service provider.</param>
        /// <param name="project">The name of the project.</param>
        protected override void RegisterServices(ArchestrA.IDE.Extensibility.IaaServiceProvider aaServiceProvider, string project)
        {
            // The base registers its services first; the lines below replace or add to them.
            base.RegisterServices(aaServiceProvider, project);

            // One proxy instance is registered as both the symbol validator and the graphics
            // service for this project.
            var transientGraphicsProxy = new GalaxyGraphicsProxy(serviceProvider, project);
            // The base registration is removed first so that the proxy is the only validator
            // registered.
            aaServiceProvider.UnregisterService(typeof(ISymbolValidator));
            aaServiceProvider.RegisterService(typeof(ISymbolValidator), transientGraphicsProxy);
            aaServiceProvider.RegisterService(typeof(IaaGalaxyGraphics), transientGraphicsProxy);
        }
    }
}
