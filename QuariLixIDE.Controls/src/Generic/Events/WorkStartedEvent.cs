namespace JaldeMex.ValraRio.Controls.Generic.Events
{
    /// <summary>
    ///     Signals that work has started.
    /// </summary>
    internal class WorkStartedEvent : WorkEvent
    {
    }
}
