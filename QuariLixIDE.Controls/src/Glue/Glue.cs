/*
 * Connects navigation to the IDE's content pane. Initialize subscribes to the navigation service's
 * location changes and works out a content name for each new location. The name comes from the
 * location's own Content or, failing that, from its cit Uri through GetContentFromUri. That name
 * is shown in the "Content" pane of the "IDE" layout, with the navigation parameters attached. The
 * find-and-replace feature is then told which view is active. When no content name can be found,
 * nothing is shown or announced.
 */
namespace JaldeMex.ValraRio.Controls.Glue
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Windows.Threading;

    using ArchestrA.Visualization.Client.Application;

    using JaldeMex.Common.Util;
    using JaldeMex.Common.ThrowHelper;
    using JaldeMex.ValraRio.Services;

    public class Glue : IInitializableExtension
    {
        /// <summary>
        /// Kept for running the named operation that reports the active view to find-and-replace.
        /// </summary>
        private readonly IServiceProvider serviceProvider;
        private readonly INavigationService navigationService;
        private readonly IShowContent showService;

        public Glue(IServiceProvider serviceProvider, INavigationService navigationService, IShowContent showService)
        {
            ThrowHelper.ThrowIfArgumentNull(serviceProvider, nameof(serviceProvider));
            ThrowHelper.ThrowIfArgumentNull(navigationService, nameof(navigationService));
            ThrowHelper.ThrowIfArgumentNull(showService, nameof(showService));

            this.navigationService = navigationService;
            this.showService = showService;
            this.serviceProvider = serviceProvider;
        }

        public string ExtensionTypeName => "Glue";

        /// <summary>
        /// The handler is attached here rather than in the constructor, so nothing reacts to
        /// navigation until the extension is initialized; it always reports success.
        /// </summary>
        public bool Initialize()
        {
            this.navigationService.LocationChanged += (s, args) =>
                {
                    var content = args.Next.Content;
                    var parameters = new List<string>();
                    // A location that names its content directly wins; the Uri is only consulted
                    // when that name is blank.
                    if (string.IsNullOrWhiteSpace(content))
                    {
                        if (args.Next.ContentUri != null)
                        {
                            content = this.GetContentFromUri(args.Next.ContentUri, parameters);
                        }
                    }

                    // Unknown Uri authorities yield an empty string, so such locations end here
                    // without showing anything.
                    if (string.IsNullOrWhiteSpace(content))
                    {
                        return;
                    }

                    var param = new ShowInPaneParameters()
                                    {
                                        Content = content,
                                        LayoutId = "IDE",
                                        Pane = "Content"
                                    };

                    // Navigation parameters travel to the shown view as custom properties; a
                    // repeated key would make Add throw.
                    if (args.Parameters != null)
                    {
                        foreach (var parameter in args.Parameters)
                        {
                            param.CustomProperties.Add(parameter.Key, parameter.Value);
                        }
                    }

                    // Show the new content
                    Dispatcher.CurrentDispatcher.Invoke(DispatcherPriority.Render, new Action(() => this.showService.ShowInPane(param)));

                    // Update FindAndReplace
                    if (args.Next.ContentUri != null)
                    {
                        var viewName = args.Next.ContentUri.AbsolutePath.TrimStart('/');
                        DispatcherHelper.CheckBeginInvokeOnUIAsync(async () => await OperationContextHelper.RunTask(this.serviceProvider, "Config.FindAndReplaceViewChanged", new List<object> { viewName }));
                    }
                };
            return true;
        }

        private string GetContentFromUri(Uri uri, ICollection<string> parameters)
        {
            // Uris with any scheme other than cit are rejected through the throw helper before the
            // authority is read.
            ThrowHelper.ThrowInvalidOperation(uri.Scheme != "cit", "Unsupported Uri Scheme");

            var content = string.Empty;
            switch (uri.Authority)
            {
                // For JsonObject and entities Uris, the first location anywhere in the tree with
                // an equal Uri supplies the content, but only if it is a Page.
                case "JsonObject":
                    {
                        //// Get page with same path
                        var page = this.navigationService.RootLocations
                            .SelectMany(l => l.SelfAndDescendants)
                            .FirstOrDefault(l => l.ContentUri == uri) as Page;
                        // A missing match, or a match that is not a Page, leaves content null,
                        // which the fallback below replaces.
                        content = page?.Content;

                        if (string.IsNullOrEmpty(content))
                        {
                            content = "JsonView";
                        }

                        break;
                    }

                case "entities":
                    {
                        var page = this.navigationService.RootLocations
                            .SelectMany(l => l.SelfAndDescendants)
                            .FirstOrDefault(l => l.ContentUri == uri) as Page;
                        content = page?.Content;

                        if (string.IsNullOrEmpty(content))
                        {
                            content = "EntityView";
                        }

                        break;
                    }

                // For node Uris the path itself is the content name, query included.
                case "nodes":
                    {
                        content = uri.PathAndQuery.TrimStart('/');
                        break;
                    }

                default:
                    {
                        break;
                    }
            }

            // The path and query, minus the leading slash, is added to the caller's list whichever
            // authority matched.
            parameters.Add(uri.PathAndQuery.TrimStart('/'));

            return content;
        }
    }
}
