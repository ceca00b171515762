namespace JaldeMex.Asb.Management
{
    using System.ComponentModel;
    using System.Runtime.InteropServices;

    /// <summary>
    /// Local (Windows) group membership.
    /// </summary>
    public class UserManagement
    {
        private const int ErrorMemberInAlias = 1378;

        /// <summary>
        /// Adds the account (e.g. "NT SERVICE\Name") to the local group; an existing membership is
        /// kept as it is.
        /// </summary>
        public void AddUserToGroup(string userName, string groupName)
        {
            var member = new LocalGroupMembersInfo3 { DomainAndName = userName };
            int result = NativeMethods.NetLocalGroupAddMembers(null, groupName, 3, ref member, 1);
            if (result != 0 && result != ErrorMemberInAlias)
            {
                throw new Win32Exception(result);
            }
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct LocalGroupMembersInfo3
        {
            public string DomainAndName;
        }

        private static class NativeMethods
        {
            [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
            public static extern int NetLocalGroupAddMembers(string serverName, string groupName, int level, ref LocalGroupMembersInfo3 buffer, int totalEntries);
        }
    }
}
