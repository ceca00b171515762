namespace JaldeMex.ValraRio.Controls.Generic.Events
{
    /// <summary>
    /// WorkInProgressMonitor tracks Sender. Outside global scope it matches Sender against its
    /// monitored object by reference.
    /// </summary>
    internal class WorkEvent
    {
        /// <summary>
        ///     Gets or sets the object that signalled the work Started.
        /// </summary>
        public object Sender { get; set; }

        /// <summary>
        ///     Gets or sets the work scope.
        /// </summary>
        public WorkScope Scope { get; set; }
    }
}
