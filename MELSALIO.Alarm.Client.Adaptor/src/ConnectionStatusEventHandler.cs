namespace JaldeMex.Alarm.Client.Adaptor
{
    using JaldeMex.AlmCommon;

    /// <summary>
    /// A delegate type for hooking up Connection-status change request notification events.
    /// </summary>
    /// <param name="args">ConnectionStatusChangedEventArgs <see cref="ConnectionStatusChangedEventArgs"/> instance containing the event data.</param>
    public delegate void ConnectionStatusEventHandler(ConnectionStatusChangedEventArgs args);
}
