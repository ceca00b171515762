namespace IXRORIO.Client.DataStore.Messages
{
    /// <summary>
    /// Type of a reply from the data store service; each value names the body class tagged with
    /// <see cref="MessageBodyAttribute"/>.
    /// </summary>
    public enum ResponseMessageType : ushort
    {
        GetNames = 1,
        SingleValue = 2,
        ResultOnly = 3,
        GetAccessControl = 4,
        GetProcessDetail = 5
    }
}
