namespace JaldeMex.Alarm.Client.Adaptor
{
    /// <summary>
    /// Callback delegate to read a Boolean array from the runtime.
    /// </summary>
    /// <returns>bool[]</returns>
    public delegate bool[] RuntimeCallbackForGetBooleanArray();
}
