/*
 * Keeps the latest ClusterState for each cluster name. SetClusterState removes every entry whose
 * name matches without regard to case, so "Main" replaces "MAIN", and then appends the new state
 * at the end. ClusterStates wraps the live list rather than a copy.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System;

namespace JaldeMex.Alarm.Server.Connection.Manager
{
    internal class UserSessionState
    {
        private readonly List<ClusterState> _clusterStates = new List<ClusterState>();

        public ReadOnlyCollection<ClusterState> ClusterStates
        {
            get
            {
                return new ReadOnlyCollection<ClusterState>(_clusterStates);
            }
        }

        internal void SetClusterState(ClusterState state)
        {
            _clusterStates.RemoveAll(delegate(ClusterState cs)
            {
                return cs.ClusterName.Equals(state.ClusterName, StringComparison.InvariantCultureIgnoreCase);
            });

            _clusterStates.Add(state);
        }
    }
}
