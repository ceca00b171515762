namespace IXRORIO.Client.DataStore
{
    /// <summary>
    /// Whether a rule's identity is a user or a group; Unspecified rules travel in the V2 messages.
    /// </summary>
    public enum AccessContextType
    {
        Unspecified = 0,
        User = 1,
        Group = 2
    }
}
