/*
 * Copies a session's properties once, in the constructor, so a display shows the session as it was
 * then; later changes to its state, remote address or version do not reach the record.
 */
namespace Torleren.Platform.Transport
{
    /// <summary>
    /// A snapshot of one session for diagnostic displays.
    /// </summary>
    public class SessionDiagnosticRecord
    {
        public SessionDiagnosticRecord(ISession session)
        {
            // True only for sessions accepted by a listener; a SessionHost client gives false.
            IsServer = session is ServerSession;
            Remote = session.RemoteAddress;
            Type = session.GetType().Name;
            MessageVersion = session.MessageVersion;
            State = session.State;
            SecurityDescription = session.SecurityDescription;
        }

        public bool IsServer { get; private set; }
        public string Remote { get; private set; }
        public string Type { get; private set; }
        public MessageVersion MessageVersion { get; private set; }
        public ConnectionState State { get; private set; }
        public string SecurityDescription { get; private set; }
    }
}
