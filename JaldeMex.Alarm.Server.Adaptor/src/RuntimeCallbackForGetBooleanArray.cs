// Shared with the client twin (024, same file): lost from this part.
namespace JaldeMex.Alarm.Server.Adaptor
{
    /// <summary>
    /// Callback delegate to read a Boolean array from the runtime.
    /// </summary>
    /// <returns>bool[]</returns>
    public delegate bool[] RuntimeCallbackForGetBooleanArray();
}
