/*
 * Declares how an ITorlerenProcess is built from command arguments, components, CPUs, process id,
 * type, task queue and configuration.
 */
namespace Torleren.PelnoVik.RuntimeManager
{
    using Torleren.Platform.Tasks;

    public interface ITorlerenProcessFactory
    {
        ITorlerenProcess CreateTorlerenProcess(string[] commandArgs, TorlerenComponent[] components, string cpus, int winProcId, TorlerenProcessType processType, ITaskQueue taskQueue, ITorlerenConfiguration torlerenConfiguration);
    }
}
