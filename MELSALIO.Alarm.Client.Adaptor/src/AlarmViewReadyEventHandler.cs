namespace JaldeMex.Alarm.Client.Adaptor
{
    /// <summary>
    /// A delegate type for hooking up Alarm View Ready Notification events.
    /// </summary>
    /// <param name="args">AlarmViewReadyEventArgs <see cref="AlarmViewReadyEventArgs"/> instance containing the event data.</param>
    public delegate void AlarmViewReadyEventHandler(AlarmViewReadyEventArgs args);
}
