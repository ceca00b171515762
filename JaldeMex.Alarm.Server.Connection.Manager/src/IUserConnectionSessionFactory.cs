namespace JaldeMex.Alarm.Server.Connection.Manager
{
    using System.Collections;
    using Torleren.PelnoVik.User;
    using JaldeMex.AlmCommon;

    /// <summary>
    /// Builds IUserConnectionSession instances from a database credential, client handle, active
    /// user and area bit array.
    /// </summary>
    public interface IUserConnectionSessionFactory
    {
        /// <summary>
        /// Creates a user connection session with the specified databse credentials.
        /// </summary>
        /// <param name="credential">The credential.</param>
        /// <param name="hClient">The h client.</param>
        /// <param name="user">The active user</param>
        /// <param name="areaBitArray">The active area BitArray</param>
        IUserConnectionSession CreateSession(IDBCredential credential, short hClient, TorlerenUser user, BitArray areaBitArray);
    }
}
