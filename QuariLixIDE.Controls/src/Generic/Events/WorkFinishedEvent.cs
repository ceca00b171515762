namespace JaldeMex.ValraRio.Controls.Generic.Events
{
    /// <summary>
    ///     Signals that work has finished.
    /// </summary>
    internal class WorkFinishedEvent : WorkEvent
    {
    }
}
