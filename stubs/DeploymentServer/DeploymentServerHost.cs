// Stand-in for the deployment server (the ASB deployment service that deploys projects to other machines):
// an HttpListener on https://127.0.0.1:PORT/ (certificate: ServerCertificate) answering what the IDE's
// deployment pages (DeploymentServiceManager over JaldeMex.Asb's web clients) and a node's deployment
// client call, and no more:
// - GET api/aim/config/aimserveraddress: the sign-in server (AIM) that issues the IDE's tokens; at start
//   the IDE's client is registered there (password grant, scopes "system offline_access").
// - api/browse/v1/DeploymentServer/entities/{type}[/{id}]: list, read, create, replace (PUT) and delete
//   (?rowVersion=) the packages, package files (the versions), package instances, assignments, groups and
//   devices, and read the devices' status. A package file is made by uploading a package (multipart): a
//   zip archive whose package.json gives Name, Version (as System.Version reads it), PackageType,
//   Description and Tags; a version already there is refused (409), anything else that is no package
//   too (400). What another entity refers to can't be removed (409); a removed group leaves its devices
//   ungrouped, a removed device takes its assignments along.
// - POST api/operate/v1/DeploymentServer/entities/Asb.Deployment.AssignmentEntity/{id}/actions/
//   Asb.Deployment.DeployAssignment deploys the assignment's version to its device: the operation runs
//   for two seconds, then the device's status shows the version running, or the operation fails when
//   the device is offline or runs no package of that type. GET .../operations[/{id}] tells the
//   operations, DELETE .../operations/{id} cancels one still running.
// - api/asb/DeploymentServer/devices[/{id}]: the nodes' own registration (list, read, add, replace).
// The devices given at start are online and run the package types given with them; devices that
// register later stay offline, as no node reports to this stand-in. Everything is kept in memory;
// bearer tokens are not checked.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using ArchestrA.IdentityManager;
using JaldeMex.Asb.Core;
using JaldeMex.Asb.Deployment.Core.Model;
using JaldeMex.Asb.Web.CommonV1.Model;
using JaldeMex.Asb.Web.OperateV1;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DeploymentServer
{
    public sealed class DeploymentServerHost : IDisposable
    {
        private const string Instance = "DeploymentServer";
        private const string DeployAction = "Asb.Deployment.DeployAssignment";
        private const string RuntimeHandler = "Runtime";

        private static readonly TimeSpan DeploymentTime = TimeSpan.FromSeconds(2);

        private static readonly Type[] EntityTypes =
        {
            typeof(PackageEntity), typeof(PackageFileEntity), typeof(PackageInstanceEntity), typeof(AssignmentEntity), typeof(GroupEntity), typeof(DeviceEntity), typeof(DeviceStatusEntity)
        };

        private readonly HttpListener listener = new HttpListener();
        private readonly string aimAddress;
        private readonly int port;
        private readonly Dictionary<Type, Dictionary<string, IEntity>> entities = EntityTypes.ToDictionary(t => t, t => new Dictionary<string, IEntity>());
        private readonly Dictionary<Guid, OperationStatus> operations = new Dictionary<Guid, OperationStatus>();
        private readonly Task loop;
        private int rowVersion;
        private volatile bool stopped;

        private DeploymentServerHost(int port, string aimAddress, IDictionary<string, string[]> nodes)
        {
            this.port = port;
            this.aimAddress = aimAddress;
            foreach (var node in nodes)
            {
                AddDevice(new DeviceEntity { Name = node.Key, Address = node.Key }, node.Value);
            }

            ServerCertificate.Install(port);
            Address = string.Format("https://127.0.0.1:{0}/", port);
            listener.Prefixes.Add(Address);
            listener.Start();
            loop = Task.Run(Listen);
        }

        /// <summary>
        /// The server address, e.g. "https://127.0.0.1:8443/", with a trailing slash.
        /// </summary>
        public string Address { get; }

        /// <summary>
        /// Registers the IDE's client at the sign-in server and starts on the given port, or on a free one
        /// when port is 0. Each node is given with the package types it runs.
        /// </summary>
        public static DeploymentServerHost Start(string aimAddress, string clientId, string clientSecret, IDictionary<string, string[]> nodes, int port = 0)
        {
            using (var management = new ManagementClient(aimAddress))
            {
                var registration = ClientRegistrationBuilder.CreateResourceOwnerFlowBuilder(clientId, clientId, clientSecret)
                    .AddScopeRestriction("system").AddScopeRestriction("offline_access").EnableAllowOfflineAccess().Build();
                var found = management.GetClientAsync(clientId).Result;
                var registered = found.IsError || !found.Clients.Any() ? management.AddClientAsync(registration).Result : management.UpdateClientAsync(registration).Result;
                if (registered.IsError)
                {
                    throw new InvalidOperationException("The sign-in server refused the client: " + registered.ErrorReason);
                }
            }

            if (port == 0)
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }

            return new DeploymentServerHost(port, aimAddress, nodes);
        }

        public void Dispose()
        {
            stopped = true;
            listener.Close();
            loop.Wait(5000);
            ServerCertificate.Remove(port);
        }

        private static string EntityTypeName(Type type) => (string)type.GetField("EntityTypeName").GetRawConstantValue();

        private static PagedCollection<T> Paged<T>(IEnumerable<T> items)
        {
            var list = items.ToList();
            return new PagedCollection<T>(list, 0, list.Count, null, null);
        }

        private static T Read<T>(HttpListenerRequest request) => (T)Read(request, typeof(T));

        private static object Read(HttpListenerRequest request, Type type) =>
            JsonConvert.DeserializeObject(new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd(), type);

        private async Task Listen()
        {
            while (!stopped)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync().ConfigureAwait(false);
                }
                catch (Exception) when (stopped)
                {
                    return;
                }

                _ = Task.Run(() => Serve(context));
            }
        }

        private void Serve(HttpListenerContext context)
        {
            var response = context.Response;
            try
            {
                int status;
                object body;
                lock (entities)
                {
                    status = Handle(context.Request, out body);
                }

                response.StatusCode = status;
                if (body != null)
                {
                    response.ContentType = body is string ? "text/plain" : "application/json";
                    var bytes = Encoding.UTF8.GetBytes(body as string ?? JsonConvert.SerializeObject(body));
                    response.OutputStream.Write(bytes, 0, bytes.Length);
                }
            }
            finally
            {
                response.Close();
            }
        }

        private int Handle(HttpListenerRequest request, out object body)
        {
            var path = request.Url.AbsolutePath.Trim('/').Split('/').Select(Uri.UnescapeDataString).ToArray();
            string At(int i) => i < path.Length ? path[i] : null;
            body = null;
            if (path.Length == 1 && path[0].Length == 0)
            {
                return 200;
            }

            if (request.Url.AbsolutePath.Trim('/') == "api/aim/config/aimserveraddress")
            {
                body = aimAddress;
                return 200;
            }

            if (At(0) == "api" && At(1) == "browse" && At(2) == "v1" && At(3) == Instance && At(4) == "entities" && path.Length <= 7)
            {
                var type = EntityTypes.FirstOrDefault(t => EntityTypeName(t) == At(5));
                return type == null ? NotFound(out body) : Entities(request, type, At(6), out body);
            }

            if (At(0) == "api" && At(1) == "operate" && At(2) == "v1" && At(3) == Instance)
            {
                if (At(4) == "operations" && path.Length <= 6)
                {
                    return Operations(request, At(5), out body);
                }

                if (request.HttpMethod == "POST" && At(4) == "entities" && At(5) == EntityTypeName(typeof(AssignmentEntity)) && At(7) == "actions" && At(8) == DeployAction && path.Length == 9)
                {
                    return Deploy(request, At(6), out body);
                }
            }

            if (At(0) == "api" && At(1) == "asb" && At(2) == Instance && At(3) == "devices" && path.Length <= 5)
            {
                return Devices(request, At(4), out body);
            }

            return NotFound(out body);
        }

        private int Entities(HttpListenerRequest request, Type type, string id, out object body)
        {
            IEntity found = null;
            if (id != null && !entities[type].TryGetValue(id, out found))
            {
                return NotFound(out body);
            }

            switch (request.HttpMethod)
            {
                case "GET":
                    body = found == null ? (object)Paged(entities[type].Values.Select(Expand)) : Expand(found);
                    return 200;
                case "POST" when found == null && type == typeof(PackageFileEntity):
                    return Upload(request, out body);
                case "POST" when found == null && type == typeof(DeviceEntity):
                    body = AddDevice(Read<DeviceEntity>(request), null);
                    return 200;
                case "POST" when found == null && type != typeof(DeviceStatusEntity):
                    return Store((IEntity)Read(request, type), null, out body);
                case "PUT" when found != null && type != typeof(DeviceStatusEntity):
                    return Store((IEntity)Read(request, type), found, out body);
                case "DELETE" when found != null && type != typeof(DeviceStatusEntity):
                    return Delete(found, request.QueryString["rowVersion"], out body);
                default:
                    body = new { error = "method not allowed" };
                    return 405;
            }
        }

        /// <summary>
        /// Adds the entity (replaced null) or replaces the one it was read from, when what it refers to is
        /// there and a group keeps a name of its own.
        /// </summary>
        private int Store(IEntity entity, IEntity replaced, out object body)
        {
            body = null;
            if (replaced != null && !string.IsNullOrEmpty(entity.RowVersion) && entity.RowVersion != replaced.RowVersion)
            {
                body = new { error = "the entity was changed meanwhile" };
                return 412;
            }

            if (References(entity).Any(r => r.Id != null && !entities[r.Type].ContainsKey(r.Id)))
            {
                body = new { error = "a referred entity is not there" };
                return 400;
            }

            if (entity is GroupEntity group && (string.IsNullOrWhiteSpace(group.Name)
                || entities[typeof(GroupEntity)].Values.Cast<GroupEntity>().Any(g => g.Id != replaced?.Id && string.Equals(g.Name, group.Name, StringComparison.OrdinalIgnoreCase))))
            {
                body = new { error = "a group of that name is there" };
                return 409;
            }

            body = Expand(Keep(entity, replaced?.Id));
            return 200;
        }

        private int Delete(IEntity entity, string rowVersionGiven, out object body)
        {
            body = null;
            if (!string.IsNullOrEmpty(rowVersionGiven) && rowVersionGiven != entity.RowVersion)
            {
                body = new { error = "the entity was changed meanwhile" };
                return 412;
            }

            if (entity is DeviceEntity)
            {
                foreach (var assignment in entities[typeof(AssignmentEntity)].Values.Cast<AssignmentEntity>().Where(a => a.DeviceId == entity.Id).ToList())
                {
                    entities[typeof(AssignmentEntity)].Remove(assignment.Id);
                }

                entities[typeof(DeviceStatusEntity)].Remove(entity.Id);
            }

            if (entity is GroupEntity)
            {
                foreach (var device in entities[typeof(DeviceEntity)].Values.Cast<DeviceEntity>().Where(d => d.GroupId == entity.Id))
                {
                    device.GroupId = null;
                    device.RowVersion = NextRowVersion();
                }
            }

            if (entities.Values.SelectMany(e => e.Values).Any(e => References(e).Any(r => r.Type == entity.GetType() && r.Id == entity.Id)))
            {
                body = new { error = "the entity is in use" };
                return 409;
            }

            entities[entity.GetType()].Remove(entity.Id);
            return 200;
        }

        /// <summary>
        /// Takes an uploaded package (multipart, one file) as a new version of the package it names.
        /// </summary>
        private int Upload(HttpListenerRequest request, out object body)
        {
            body = null;
            PackageManifest manifest;
            try
            {
                var content = new StreamContent(request.InputStream);
                content.Headers.TryAddWithoutValidation("Content-Type", request.ContentType);
                var file = content.ReadAsMultipartAsync().Result.Contents.First(c => c.Headers.ContentDisposition?.FileName != null);
                using (var archive = new ZipArchive(file.ReadAsStreamAsync().Result, ZipArchiveMode.Read))
                using (var reader = new StreamReader(archive.GetEntry("package.json").Open(), Encoding.UTF8))
                {
                    manifest = JsonConvert.DeserializeObject<PackageManifest>(reader.ReadToEnd());
                }
            }
            catch (Exception e)
            {
                body = new { error = "not a package: " + e.Message };
                return 400;
            }

            if (manifest == null || string.IsNullOrWhiteSpace(manifest.Name) || !Version.TryParse(manifest.Version ?? string.Empty, out var version))
            {
                body = new { error = "the package names no package or no version" };
                return 400;
            }

            var package = entities[typeof(PackageEntity)].Values.Cast<PackageEntity>().FirstOrDefault(p => string.Equals(p.Name, manifest.Name, StringComparison.OrdinalIgnoreCase))
                ?? (PackageEntity)Keep(new PackageEntity { Name = manifest.Name }, null);
            if (entities[typeof(PackageFileEntity)].Values.Cast<PackageFileEntity>().Any(f => f.PackageId == package.Id && Version.Parse(f.Version) == version))
            {
                body = new { error = "the version is there" };
                return 409;
            }

            // Only package.json is read from the uploaded archive, and the archive itself is not
            // kept, so this stub stores no package content and a later deployment carries nothing
            // to the device. A deployment server that deploys projects to other machines has to
            // keep the uploaded package so it can send it to the node.
            body = Expand(Keep(
                new PackageFileEntity
                {
                    PackageId = package.Id,
                    Version = version.ToString(),
                    PackageType = manifest.PackageType,
                    Description = manifest.Description,
                    Tags = manifest.Tags,
                    Created = DateTimeOffset.Now
                },
                null));
            return 200;
        }

        private int Deploy(HttpListenerRequest request, string assignmentId, out object body)
        {
            if (!entities[typeof(AssignmentEntity)].TryGetValue(assignmentId, out var found))
            {
                return NotFound(out body);
            }

            var assignment = (AssignmentEntity)Expand(found);
            var operation = new OperationStatus
            {
                ActionId = DeployAction,
                Result = new RemoteDeploymentStatus { Status = DeploymentStatus.Running, DeviceId = assignment.DeviceId }
            };
            operation.Href = Address + "api/operate/v1/" + Instance + "/operations/" + operation.Id;
            operations[operation.Id] = operation;
            Task.Delay(DeploymentTime).ContinueWith(_ => Deployed(operation, assignment.DeviceId, assignment.PackageFile, assignment.PackageInstance.Package));
            body = operation;
            return 200;
        }

        /// <summary>
        /// Ends a deployment that was not cancelled: the device runs the version now, or the operation
        /// fails when the device is offline or runs no package of the version's type.
        /// </summary>
        private void Deployed(OperationStatus operation, string deviceId, PackageFileEntity file, PackageEntity package)
        {
            lock (entities)
            {
                if (operation.Completed)
                {
                    return;
                }

                var status = entities[typeof(DeviceStatusEntity)].TryGetValue(deviceId, out var found) ? (DeviceStatusEntity)found : null;
                var runtime = status != null && status.IsOnline ? (JObject)status.PackageHandlerStatus[RuntimeHandler] : null;
                operation.Completed = true;
                if (runtime == null || !runtime["SupportedPackageTypes"].Values<string>().Contains(file.PackageType))
                {
                    operation.Message = runtime == null ? "The computer is offline." : "The computer runs no package of type " + file.PackageType + ".";
                    operation.Result = new RemoteDeploymentStatus { Status = DeploymentStatus.Failed, DeviceId = deviceId, Message = operation.Message };
                    return;
                }

                runtime["RuntimeState"] = "Running";
                runtime["ActiveProjectName"] = package.Name;
                runtime["ActiveProjectVersion"] = file.Version;
                status.RowVersion = NextRowVersion();
                operation.Success = true;
                operation.Result = new RemoteDeploymentStatus { Status = DeploymentStatus.Completed, DeviceId = deviceId };
            }
        }

        private int Operations(HttpListenerRequest request, string id, out object body)
        {
            OperationStatus operation = null;
            if (id != null && !(Guid.TryParse(id, out var guid) && operations.TryGetValue(guid, out operation)))
            {
                return NotFound(out body);
            }

            switch (request.HttpMethod)
            {
                case "GET":
                    body = operation ?? (object)Paged(operations.Values.OrderBy(o => o.SubmittedTime));
                    return 200;
                case "DELETE" when operation != null && !operation.Completed:
                    operation.Completed = true;
                    operation.Message = "The deployment was cancelled.";
                    operation.Result = new RemoteDeploymentStatus { Status = DeploymentStatus.Terminated, DeviceId = ((RemoteDeploymentStatus)operation.Result).DeviceId, Message = operation.Message };
                    body = operation;
                    return 200;
                case "DELETE" when operation != null:
                    body = new { error = "the operation has ended" };
                    return 409;
                default:
                    body = new { error = "method not allowed" };
                    return 405;
            }
        }

        private int Devices(HttpListenerRequest request, string id, out object body)
        {
            IEntity found = null;
            if (id != null && !entities[typeof(DeviceEntity)].TryGetValue(id, out found))
            {
                return NotFound(out body);
            }

            switch (request.HttpMethod)
            {
                case "GET":
                    body = found ?? (object)entities[typeof(DeviceEntity)].Values.ToList();
                    return 200;
                case "POST" when found == null:
                    body = AddDevice(Read<DeviceEntity>(request), null);
                    return 200;
                case "PUT" when found != null:
                    return Store(Read<DeviceEntity>(request), found, out body);
                default:
                    body = new { error = "method not allowed" };
                    return 405;
            }
        }

        /// <summary>
        /// Adds a device and its status: online, ready and running the given package types, or offline
        /// when no types are given.
        /// </summary>
        private DeviceEntity AddDevice(DeviceEntity device, string[] packageTypes)
        {
            Keep(device, null);
            var status = new DeviceStatusEntity { DeviceId = device.Id, IsOnline = packageTypes != null };
            if (packageTypes != null)
            {
                status.PackageHandlerStatus[RuntimeHandler] = JObject.FromObject(new { RuntimeState = "Ready", ActiveProjectName = string.Empty, ActiveProjectVersion = string.Empty, SupportedPackageTypes = packageTypes });
            }

            Keep(status, device.Id);
            return device;
        }

        /// <summary>
        /// Stores the entity under the id (a new one when null) with a new row version.
        /// </summary>
        private IEntity Keep(IEntity entity, string id)
        {
            var type = entity.GetType();
            type.GetProperty("Id").SetValue(entity, id ?? Guid.NewGuid().ToString("N"));
            type.GetProperty("RowVersion").SetValue(entity, NextRowVersion());
            entities[type][entity.Id] = entity;
            return entity;
        }

        private string NextRowVersion() => (++rowVersion).ToString();

        /// <summary>
        /// Fills in the entities that the entity refers to, as they are now.
        /// </summary>
        private IEntity Expand(IEntity entity)
        {
            T Find<T>(string id) where T : class, IEntity => id != null && entities[typeof(T)].TryGetValue(id, out var e) ? (T)Expand(e) : null;
            switch (entity)
            {
                case PackageFileEntity file:
                    file.Package = Find<PackageEntity>(file.PackageId);
                    break;
                case PackageInstanceEntity instance:
                    instance.Package = Find<PackageEntity>(instance.PackageId);
                    break;
                case AssignmentEntity assignment:
                    assignment.PackageFile = Find<PackageFileEntity>(assignment.PackageFileId);
                    assignment.PackageInstance = Find<PackageInstanceEntity>(assignment.PackageInstanceId);
                    break;
            }

            return entity;
        }

        private static IEnumerable<(Type Type, string Id)> References(IEntity entity)
        {
            switch (entity)
            {
                case PackageFileEntity file:
                    return new[] { (typeof(PackageEntity), file.PackageId) };
                case PackageInstanceEntity instance:
                    return new[] { (typeof(PackageEntity), instance.PackageId) };
                case AssignmentEntity assignment:
                    return new[] { (typeof(DeviceEntity), assignment.DeviceId), (typeof(PackageFileEntity), assignment.PackageFileId), (typeof(PackageInstanceEntity), assignment.PackageInstanceId) };
                case DeviceEntity device:
                    return new[] { (typeof(GroupEntity), device.GroupId) };
                default:
                    return new (Type, string)[0];
            }
        }

        private static int NotFound(out object body)
        {
            body = new { error = "not found" };
            return 404;
        }

        /// <summary>
        /// The package.json of an uploaded package.
        /// </summary>
        private sealed class PackageManifest
        {
            public string Name { get; set; }

            public string Version { get; set; }

            public string PackageType { get; set; }

            public string Description { get; set; }

            public string Tags { get; set; }
        }
    }
}
