namespace IXRORIO.Client.DataStore.Messages
{
    /// <summary>
    /// Type of a request sent to the data store service; shares the ushort space of the frame
    /// header with <see cref="ResponseMessageType"/>.
    /// </summary>
    public enum RequestMessageType : ushort
    {
        GetNames = 1,
        GetSecretV2 = 2,
        SetSecretUserGroupV3 = 3,
        DeleteSecret = 4,
        GetAccessControl = 5,
        AddAccessRuleUserGroupV2 = 6,
        RemoveAccessRuleUserGroupV2 = 7,
        AddAccessRuleUserGroupV3 = 8,
        RemoveAccessRuleUserGroupV3 = 9,
        CanAccess = 10
    }
}
