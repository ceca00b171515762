namespace IXRORIO.Client.DataStore
{
    /// <summary>
    /// Built-in Windows groups that access rules can name.
    /// </summary>
    public enum WellKnownGroup
    {
        Administrators,
        PowerUsers
    }
}
