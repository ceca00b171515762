// The alarm client model's configuration entry points that the runtime alarm module (part 010)
// calls when the alarm cluster configuration is reloaded.
namespace JaldeMex.AlmCommon
{
    using JaldeMex.Alarm.Server.Model.Interfaces;
    using Torleren.Platform.Tasks;

    /// <summary>A model that takes a new alarm cluster configuration.</summary>
    public interface IConfigurationServices
    {
        ITask UpdateConfiguration(IAlarmModelConfiguration configuration);
    }
}

namespace JaldeMex.Alarm.Client.Model
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using JaldeMex.Alarm.Server.Model.Interfaces;
    using JaldeMex.AlmCommon;

    /// <summary>An alarm configuration filled by its reader (clusters and their servers).</summary>
    public class AlarmModelConfiguration : IAlarmModelConfiguration
    {
        private readonly List<IAlarmClusterConfiguration> _clusters = new List<IAlarmClusterConfiguration>();

        public IEnumerable<IAlarmClusterConfiguration> Clusters
        {
            get { return _clusters; }
        }

        public void AddCluster(IAlarmClusterConfiguration cluster)
        {
            _clusters.Add(cluster);
        }

        public IAlarmClusterConfiguration FindCluster(string clusterName)
        {
            return _clusters.FirstOrDefault(c => string.Equals(c.ClusterName, clusterName, StringComparison.OrdinalIgnoreCase));
        }

        public string SystemXmlPath { get; set; }

        public int BrowseRowLimit { get; set; }

        public int DefaultLocaleId { get; set; }

        public Algorithm ServerAlgorithm { get; set; }

        public IEnumerable<DBClientLogParameter> DBClientLogParameters
        {
            get { return Enumerable.Empty<DBClientLogParameter>(); }
        }
    }

    /// <summary>The process's alarm client model (set by the process that creates it).</summary>
    public static class AlarmModel
    {
        public static IAlarmModel Instance { get; set; }
    }
}
