/*
 * Forwards entity changes from the system to the legacy editor. The constructor only hooks the
 * app's load event; once the app has loaded, the system is fetched and its entity-change event is
 * subscribed. Each change resolves the entity's definition from the definition cache. For Torleren
 * definitions, the editor cache entry keyed by the definition's menu title is cleared through the
 * "Config.ClearEditorCache" operation. Dispose detaches the handler again.
 */
namespace JaldeMex.ValraRio.Controls.LegacyDispatcher
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.Composition;
    using System.Threading.Tasks;

    using ArchestrA.Visualization.Client.Application;
    using ArchestrA.Visualization.Client.Application.View;

    using JaldeMex.Common.ThrowHelper;
    using JaldeMex.ValraRio.Asb;
    using JaldeMex.ValraRio.Services;
    using JaldeMex.SCADASystem;

    using ISystem = JaldeMex.SCADASystem.ISystem;

    /// <summary>
    /// Synchronizes changes from the new structure browser to the legacy editor
    /// </summary>
    public class LegacyDispatcher : IExtension, IDisposable
    {
        private readonly IAsbClientManager asbClientManager;
        private readonly IServiceProvider serviceProvider;
        /// <summary>
        /// Stays null until the app-loaded handler has fetched the system, which is why Dispose
        /// checks it first.
        /// </summary>
        private ISystem system;

        public LegacyDispatcher([Import("app")] App app, IServiceProvider serviceProvider, IAsbClientManager clientManager)
        {
            ThrowHelper.ThrowIfArgumentNull(serviceProvider, nameof(serviceProvider));
            ThrowHelper.ThrowIfArgumentNull(clientManager, nameof(clientManager));

            this.asbClientManager = clientManager;
            this.serviceProvider = serviceProvider;
            app.AppLoaded += this.AppOnAppLoaded;
        }

        /// <summary>
        /// The subscription waits for app load because the system is obtained asynchronously from
        /// the client manager.
        /// </summary>
        private async void AppOnAppLoaded(object sender, EventArgs eventArgs)
        {
            this.system = await this.asbClientManager.GetSystem();
            this.system.EntityChangedEvent += this.OnEntityChangedEvent;
        }

        public string ExtensionTypeName => "LegacyDispatcher";

        public void Dispose()
        {
            if (system != null)
            {
                this.system.EntityChangedEvent -= this.OnEntityChangedEvent;
            }
        }

        private async void OnEntityChangedEvent(object sender, EntityChangedEventArgs args)
        {
            // The definition cache is fetched anew on every change event before the changed
            // entity's definition is built.
            var factory = await this.asbClientManager.GetEntityDefinitionCache();
            // Only entity definitions of the Torleren kind have a menu title to clear; all other
            // kinds are skipped.
            var entityType = factory.Create(args.RepositoryRef) as ITorlerenEntityDefinition;
            if (entityType != null)
            {
                await this.ClearEditorCache(entityType.Menu);
            }
        }

        private async Task ClearEditorCache(string formTitle)
        {
            // The menu title is passed as the single operation argument.
            await OperationContextHelper.RunTask(this.serviceProvider, "Config.ClearEditorCache", new List<object> { formTitle });
        }
    }
}
