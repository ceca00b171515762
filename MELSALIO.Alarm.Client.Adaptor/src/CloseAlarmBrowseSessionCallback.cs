namespace JaldeMex.Alarm.Client.Adaptor
{
    /// <summary>
    /// Closes the Alarm Browsing session for the given handle.
    /// </summary>
    /// <param name="sessionHandle">Alarm Adaptor session handle</param>
    public delegate void CloseAlarmBrowseSessionCallback(int sessionHandle);
}
