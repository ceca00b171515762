namespace Torleren.Platform.PSI.Client
{
    /// <summary>
    /// A PSI server: the IO server side that serves its clients' sessions (the runtime hands it to the
    /// scheduler, which synchronises its schedules with the redundant partner through it).
    /// </summary>
    public interface IServer
    {
    }
}
