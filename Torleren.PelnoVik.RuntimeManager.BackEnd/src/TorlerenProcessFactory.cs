//-----------------------------------------------------------------------
// <summary>
// Class representing torleren process factory used to create torleren process objects
// </summary>
//-----------------------------------------------------------------------
namespace Torleren.PelnoVik.RuntimeManager
{
    using Torleren.Platform.Tasks;
    using System.Diagnostics;

    /// <summary>
    /// Torleren process factory interface used to create Torleren process objects
    /// </summary>
    public class TorlerenProcessFactory : ITorlerenProcessFactory
    {
        #region Public methods
        /// <summary>
        /// Create Torleren process object
        /// </summary>
        /// <param name="commandArgs">Process start arguments</param>
        /// <param name="components">Torleren components part of this process</param>
        /// <param name="cpus">Cpus dedicated for this process</param>
        /// <param name="winProcId">Win process id</param>
        /// <param name="processType">Process type(Cluster/Host/Client)</param>
        /// <param name="taskQueue">Task queue object</param>
        /// <param name="torlerenConfiguration">Torleren configuration object</param>
        /// <returns>Torleren process object</returns>
        public ITorlerenProcess CreateTorlerenProcess(string[] commandArgs, TorlerenComponent[] components,
            string cpus, int winProcId, TorlerenProcessType processType, ITaskQueue taskQueue, ITorlerenConfiguration torlerenConfiguration)
        {
            // Each call builds a new TorlerenProcess. The arguments are passed on unchanged, with
            // no validation here, so null or empty arrays reach the constructor as given.
            return new TorlerenProcess(commandArgs, components, cpus, winProcId, processType, taskQueue, torlerenConfiguration);
        }
        #endregion
    }
}
