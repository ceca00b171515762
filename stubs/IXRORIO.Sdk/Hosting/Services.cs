// Stand-in for the IXRORIO runtime-data (v4) and browse (v5) services. The real SDK serves the providers over
// gRPC; this stand-in serves them as small JSON endpoints, one DI scope (so one provider) per client session:
//   POST {base}/sessions (anonymous logon), POST {base}/sessions/{id}/user {userName, token or password},
//   POST .../read, .../write, .../subscriptions, GET .../subscriptions/{sid}/publish   (runtime data)
//   GET .../relationships, POST .../browse, .../browseNext                               (browse)
//   DELETE {base}/sessions/{id}
namespace IXRORIO.Provider
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;
    using IXRORIO.Model;
    using Microsoft.AspNetCore.Builder;
    using Microsoft.AspNetCore.Http;
    using Microsoft.AspNetCore.Routing;
    using Microsoft.Extensions.DependencyInjection;

    public sealed class ItemRequest
    {
        public string Name { get; set; }

        public string ContextName { get; set; }

        /// <summary>For a write: the value as text and its System.TypeCode name.</summary>
        public string Value { get; set; }

        public string Type { get; set; }
    }

    public sealed class SessionRequest
    {
        public string UserName { get; set; }

        public string Token { get; set; }

        public string Password { get; set; }

        public List<ItemRequest> Items { get; set; } = new List<ItemRequest>();

        public int SampleIntervalMs { get; set; } = 1000;

        public ulong RelationshipId { get; set; }

        public ulong NodeId { get; set; }

        public ulong ContinuationPoint { get; set; }

        public uint MaxItems { get; set; }
    }

    /// <summary>The client sessions of one service: each holds a DI scope and the provider resolved in it.</summary>
    public sealed class IxrorioSessions<TProvider>
        where TProvider : class
    {
        private readonly ConcurrentDictionary<string, (IServiceScope Scope, TProvider Provider, ConcurrentDictionary<ulong, IDataSubscription> Subscriptions)> sessions =
            new ConcurrentDictionary<string, (IServiceScope, TProvider, ConcurrentDictionary<ulong, IDataSubscription>)>();

        public string Open(IServiceProvider services, out TProvider provider)
        {
            var scope = services.CreateScope();
            provider = scope.ServiceProvider.GetRequiredService<TProvider>();
            var id = Guid.NewGuid().ToString("N");
            sessions[id] = (scope, provider, new ConcurrentDictionary<ulong, IDataSubscription>());
            return id;
        }

        public bool TryGet(string id, out TProvider provider, out ConcurrentDictionary<ulong, IDataSubscription> subscriptions)
        {
            var found = sessions.TryGetValue(id, out var session);
            provider = session.Provider;
            subscriptions = session.Subscriptions;
            return found;
        }

        public bool Close(string id)
        {
            if (!sessions.TryRemove(id, out var session))
            {
                return false;
            }

            session.Scope.Dispose();
            return true;
        }
    }

    internal static class SessionEndpoints
    {
        public static ItemIdentity Identity(ItemRequest item) => new ItemIdentity { Name = item.Name, ContextName = item.ContextName };

        public static object Vtq(string name, ValueTimestampQuality vtq) => new
        {
            name,
            value = vtq?.Value?.ToString(),
            type = vtq?.Value?.TypeInformation.ToString(),
            quality = vtq?.Quality.DaQuality ?? 0,
            timestamp = vtq?.Timestamp ?? default,
        };

        public static async Task<IResult> Open<TProvider>(HttpContext context, IxrorioSessions<TProvider> sessions, Func<TProvider, UserToken, Task<SetSessionUserResult>> setUser)
            where TProvider : class
        {
            var id = sessions.Open(context.RequestServices, out var provider);
            var anonymous = await context.RequestServices.GetRequiredService<IAnonymousIdentityAuthenticationProvider>().AuthenticateAsync().ConfigureAwait(false);
            var result = await setUser(provider, anonymous.UserToken).ConfigureAwait(false);
            return Results.Json(new { sessionId = id, errorCode = result.ErrorCode.ToString() });
        }
    }
}

namespace IXRORIO.Provider.RuntimeDataV4
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using IXRORIO.Model;
    using Microsoft.AspNetCore.Builder;
    using Microsoft.AspNetCore.Http;
    using Microsoft.AspNetCore.Routing;
    using Microsoft.Extensions.DependencyInjection;

    public static class RuntimeDataV4Extensions
    {
        public const string BasePath = "/ixrorio/runtimedata/v4/sessions";

        public static IServiceCollection AddRuntimeDataV4(this IServiceCollection services, string asbUri)
        {
            services.AddSingleton(new IxrorioServiceRegistration("RuntimeDataV4", asbUri));
            services.AddSingleton<IxrorioSessions<IRuntimeDataProvider>>();
            return services;
        }

        public static IEndpointRouteBuilder MapRuntimeDataV4(this IEndpointRouteBuilder endpoints)
        {
            endpoints.MapPost(BasePath, (HttpContext context, IxrorioSessions<IRuntimeDataProvider> sessions) =>
                SessionEndpoints.Open(context, sessions, (p, token) => p.SetSessionUserAsync(token)));
            endpoints.MapPost(BasePath + "/{id}/user", async (string id, SessionRequest request, IxrorioSessions<IRuntimeDataProvider> sessions, IUserIdentityAuthenticationProvider users) =>
            {
                if (!sessions.TryGet(id, out var provider, out _))
                {
                    return Results.NotFound();
                }

                // A password is signed in at the identity provider first; a token is taken as it is.
                var token = new UserToken { UserName = request.UserName, Token = request.Token, TokenType = UserTokenType.JWT };
                if (request.Password != null)
                {
                    var signIn = await users.AuthenticateAsync(new System.Net.NetworkCredential(request.UserName, request.Password));
                    if (signIn.ErrorCode != ErrorCode.Success)
                    {
                        return Results.Json(new { errorCode = signIn.ErrorCode.ToString() });
                    }

                    token = signIn.UserToken;
                }

                return Results.Json(new { errorCode = (await provider.SetSessionUserAsync(token)).ErrorCode.ToString() });
            });
            endpoints.MapPost(BasePath + "/{id}/read", async (string id, SessionRequest request, IxrorioSessions<IRuntimeDataProvider> sessions) =>
            {
                if (!sessions.TryGet(id, out var provider, out _))
                {
                    return Results.NotFound();
                }

                var results = await provider.ReadAsync(request.Items.Select(SessionEndpoints.Identity).ToList());
                return Results.Json(results.Select(r => SessionEndpoints.Vtq(r.Item.Name, r.Vtq)));
            });
            endpoints.MapPost(BasePath + "/{id}/write", async (string id, SessionRequest request, IxrorioSessions<IRuntimeDataProvider> sessions) =>
            {
                if (!sessions.TryGet(id, out var provider, out _))
                {
                    return Results.NotFound();
                }

                var items = request.Items.Select(i => new WriteItem
                {
                    Identity = SessionEndpoints.Identity(i),
                    Value = new WriteValue { Vtq = new ValueTimestampQuality(IValue.CreateValue(Enum.Parse<TypeCode>(i.Type ?? "String"), i.Value), Quality.GoodGeneral, DateTime.UtcNow) },
                }).ToList();
                await provider.RegisterItemsAsync(items.Select(i => i.Identity));
                var result = await provider.WriteAsync(items, new WriteContext { Type = WriteType.Parallel });
                return Results.Json(new { errorCode = result.ErrorCode.ToString(), results = result.Results.Select(r => r?.ErrorCode.ToString()) });
            });
            endpoints.MapPost(BasePath + "/{id}/subscriptions", async (string id, SessionRequest request, IxrorioSessions<IRuntimeDataProvider> sessions) =>
            {
                if (!sessions.TryGet(id, out var provider, out var subscriptions))
                {
                    return Results.NotFound();
                }

                var subscription = await provider.CreateSubscriptionAsync(new DataSubscriptionOptions());
                if (subscription == null)
                {
                    return Results.Json(new { errorCode = ErrorCode.OutOfService.ToString() });
                }

                subscriptions[subscription.SubscriptionId] = subscription;
                var added = new List<bool>();
                foreach (var item in request.Items)
                {
                    added.Add(await provider.AddMonitoredItemAsync(subscription, new MonitoredItem { Item = SessionEndpoints.Identity(item), SampleInterval = TimeSpan.FromMilliseconds(request.SampleIntervalMs) }));
                }

                return Results.Json(new { subscriptionId = subscription.SubscriptionId, added });
            });
            endpoints.MapGet(BasePath + "/{id}/subscriptions/{subscriptionId}/publish", (string id, ulong subscriptionId, IxrorioSessions<IRuntimeDataProvider> sessions) =>
                !sessions.TryGet(id, out _, out var subscriptions) || !subscriptions.TryGetValue(subscriptionId, out var subscription)
                    ? Results.NotFound()
                    : Results.Json(subscription.Publish().Select(c => SessionEndpoints.Vtq(c.Value.Item.Name, c.Value.Vtq))));
            endpoints.MapDelete(BasePath + "/{id}", (string id, IxrorioSessions<IRuntimeDataProvider> sessions) => sessions.Close(id) ? Results.Ok() : Results.NotFound());
            return endpoints;
        }
    }
}

namespace IXRORIO.Provider.BrowseV5
{
    using System.Collections.Generic;
    using System.Linq;
    using IXRORIO.Model;
    using Microsoft.AspNetCore.Builder;
    using Microsoft.AspNetCore.Http;
    using Microsoft.AspNetCore.Routing;
    using Microsoft.Extensions.DependencyInjection;

    public static class BrowseV5Extensions
    {
        public const string BasePath = "/ixrorio/browse/v5/sessions";

        public static IServiceCollection AddBrowseV5(this IServiceCollection services, string asbUri)
        {
            services.AddSingleton(new IxrorioServiceRegistration("BrowseV5", asbUri));
            services.AddSingleton<IxrorioSessions<IBrowseProvider>>();
            return services;
        }

        public static IEndpointRouteBuilder MapBrowseV5(this IEndpointRouteBuilder endpoints)
        {
            endpoints.MapPost(BasePath, (HttpContext context, IxrorioSessions<IBrowseProvider> sessions) =>
                SessionEndpoints.Open(context, sessions, (p, token) => p.SetSessionUserAsync(token)));
            endpoints.MapGet(BasePath + "/{id}/relationships", async (string id, IxrorioSessions<IBrowseProvider> sessions) =>
                !sessions.TryGet(id, out var provider, out _) ? Results.NotFound()
                    : Results.Json((await provider.GetRelationshipsAsync()).Relationships.Select(r => new { r.Id, r.Name, type = r.Type.ToString() })));
            endpoints.MapPost(BasePath + "/{id}/browse", async (string id, SessionRequest request, IxrorioSessions<IBrowseProvider> sessions) =>
            {
                if (!sessions.TryGet(id, out var provider, out _))
                {
                    return Results.NotFound();
                }

                var result = await provider.BrowseAsync(request.RelationshipId, request.NodeId, Direction.Forward, request.MaxItems, false);
                return Results.Json(Nodes(result.ErrorCode, result.ContinuationPoint, result.Nodes));
            });
            endpoints.MapPost(BasePath + "/{id}/browseNext", async (string id, SessionRequest request, IxrorioSessions<IBrowseProvider> sessions) =>
            {
                if (!sessions.TryGet(id, out var provider, out _))
                {
                    return Results.NotFound();
                }

                var result = await provider.BrowseNextAsync(request.ContinuationPoint, request.MaxItems);
                return Results.Json(Nodes(result.ErrorCode, result.ContinuationPoint, result.Nodes));
            });
            endpoints.MapDelete(BasePath + "/{id}", (string id, IxrorioSessions<IBrowseProvider> sessions) => sessions.Close(id) ? Results.Ok() : Results.NotFound());
            return endpoints;
        }

        private static object Nodes(ErrorCode errorCode, ulong continuationPoint, IEnumerable<BrowseNode> nodes) => new
        {
            errorCode = errorCode.ToString(),
            continuationPoint,
            nodes = nodes.Select(n => new { n.NodeId, n.DisplayName, n.UniqueName, kind = n is BrowseBranch ? "Branch" : "Leaf" }),
        };
    }
}
