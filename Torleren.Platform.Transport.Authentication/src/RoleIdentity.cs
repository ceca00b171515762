/*
 * Holds a role as a name plus an optional domain, parsed from either a name@domain or a
 * DOMAIN\name string, and writes both parts as strings. An empty domain on this side acts as a
 * wildcard in IsMatch.
 */
using System.IO;
using System.Security.Principal;
using System.Text;

namespace Torleren.Platform.Transport.Authentication
{
    public class RoleIdentity : ISelfSerializable
    {
        public string Name { get { return _name; } }
        public string Domain { get { return _domain; } }

        private string _name = string.Empty;
        private string _domain = string.Empty;

        public RoleIdentity(string identity)
        {
            SplitUpn(identity);
        }

        public RoleIdentity(string name, string domain)
        {
            // Nulls become empty strings so both fields stay non-null, which IsMatch and the
            // BinaryWriter string writes depend on.
            _name = name ?? string.Empty;
            _domain = domain ?? string.Empty;
        }

        public override string ToString()
        {
            // With an empty domain this yields a leading backslash, for example \admins.
            return Domain + "\\" + Name;
        }

        public bool IsMatch(RoleIdentity roleIdentity)
        {
            bool isMatch = false;
            if( _name.Equals(roleIdentity.Name, System.StringComparison.InvariantCultureIgnoreCase))
            {
                // Only this side's empty domain matches anything: a role with no domain matches
                // admins@corp, but corp\admins does not match a role with no domain.
                isMatch = string.IsNullOrEmpty(_domain) || _domain.Equals(roleIdentity.Domain, System.StringComparison.InvariantCultureIgnoreCase);
            }
            return isMatch;
        }
        public int Serialize(BinaryWriter bw, MessageVersion version)
        {
            int length = 0;
            bw.Write(_name);
            length += SerializationHelper.GetByteCount(_name, Encoding.UTF8);
            bw.Write(_domain);
            length += SerializationHelper.GetByteCount(_domain, Encoding.UTF8);
            return length;
        }

        public int Deserialize(BinaryReader br, MessageVersion version)
        {
            int length = 0;
            _name = br.ReadString();
            length += SerializationHelper.GetByteCount(_name, Encoding.UTF8);
            _domain = br.ReadString();
            length += SerializationHelper.GetByteCount(_domain, Encoding.UTF8);
            return length;
        }

        public int Size(MessageVersion version)
        {
            return SerializationHelper.GetByteCount(_name, Encoding.UTF8) + SerializationHelper.GetByteCount(_domain, Encoding.UTF8);
        }

        private void SplitUpn(string identity)
        {
            if (!string.IsNullOrEmpty(identity))
            {
                string[] parts;
                if ((parts = identity.Split(new char[] { '@' }, 2)).Length == 2)
                {
                    _name = parts[0];
                    _domain = parts[1];
                }
                else if ((parts = identity.Split(new char[] { '\\', '/' }, 2)).Length == 2)
                {
                    _domain = parts[0];
                    _name = parts[1];
                }
                else
                {
                    // A string with no separator is all name and leaves the domain empty; null or
                    // empty input leaves both fields empty.
                    _name = identity;
                }
            }
        }
    }
}
