using System;
using System.Collections.Generic;

namespace JaldeMex.Asb.Deployment.Core.Model
{
    /// <summary>A package (one project) on the deployment server; its files are the versions.</summary>
    public class PackageEntity : JaldeMex.Asb.Core.IEntity
    {
        public const string EntityTypeName = "Asb.Deployment.PackageEntity";

        public string Id { get; set; }

        public string RowVersion { get; set; }

        public string Name { get; set; }
    }

    /// <summary>One uploaded version of a package.</summary>
    public class PackageFileEntity : JaldeMex.Asb.Core.IEntity
    {
        public const string EntityTypeName = "Asb.Deployment.PackageFileEntity";

        public string Id { get; set; }

        public string RowVersion { get; set; }

        public string PackageId { get; set; }

        public PackageEntity Package { get; set; }

        public string Version { get; set; }

        public string PackageType { get; set; }

        public string Description { get; set; }

        public string Tags { get; set; }

        public DateTimeOffset Created { get; set; }

        /// <summary>False once the file behind the entry has been removed from the server's store.</summary>
        public bool Exists { get; set; } = true;

        /// <summary>The profile names the package file carries in its tags ("Profiles=a;b").</summary>
        public IEnumerable<string> GetProfileNames()
        {
            foreach (var tag in (this.Tags ?? string.Empty).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var parts = tag.Split(new[] { '=' }, 2);
                if (parts.Length == 2 && parts[0].Trim().Equals("Profiles", StringComparison.OrdinalIgnoreCase))
                {
                    return parts[1].Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                }
            }

            return null;
        }
    }

    /// <summary>A package with its deployment settings (JSON in Blob).</summary>
    public class PackageInstanceEntity : JaldeMex.Asb.Core.IEntity
    {
        public const string EntityTypeName = "Asb.Deployment.PackageInstanceEntity";

        public string Id { get; set; }

        public string RowVersion { get; set; }

        public string PackageId { get; set; }

        public PackageEntity Package { get; set; }

        public object Blob { get; set; }
    }

    /// <summary>Which package instance and file a device runs.</summary>
    public class AssignmentEntity : JaldeMex.Asb.Core.IEntity
    {
        public const string EntityTypeName = "Asb.Deployment.AssignmentEntity";

        public string Id { get; set; }

        public string RowVersion { get; set; }

        public string DeviceId { get; set; }

        public string PackageFileId { get; set; }

        public PackageFileEntity PackageFile { get; set; }

        public string PackageInstanceId { get; set; }

        public PackageInstanceEntity PackageInstance { get; set; }
    }

    /// <summary>A group of devices (a cluster).</summary>
    public class GroupEntity : JaldeMex.Asb.Core.IEntity
    {
        public const string EntityTypeName = "Asb.Deployment.GroupEntity";

        public string Id { get; set; }

        public string RowVersion { get; set; }

        public string Name { get; set; }
    }

    /// <summary>The online state of a device and each package handler's JSON status.</summary>
    public class DeviceStatusEntity : JaldeMex.Asb.Core.IEntity
    {
        public const string EntityTypeName = "Asb.Deployment.DeviceStatusEntity";

        public string Id { get; set; }

        public string RowVersion { get; set; }

        public string DeviceId { get; set; }

        public bool IsOnline { get; set; }

        public Dictionary<string, object> PackageHandlerStatus { get; set; } = new Dictionary<string, object>();
    }

    public enum DeploymentStatus
    {
        Undefined,
        Running,
        Completed,
        Failed,
        Terminated
    }

    /// <summary>The state of a deployment running on a remote device.</summary>
    public class RemoteDeploymentStatus
    {
        public DeploymentStatus Status { get; set; }

        public string DeviceId { get; set; }

        public string Message { get; set; }
    }
}

namespace JaldeMex.Asb.Core
{
    /// <summary>An entity the deployment server stores: its id and the row version that replace/delete send.</summary>
    public interface IEntity
    {
        string Id { get; }

        string RowVersion { get; }
    }
}
