/*
 * Represents a user and the roles granted to them, and round-trips both through a binary format.
 * The format is the user name string, then a flag telling whether a role list follows, then the
 * role count and each role. Size adds up the same parts that Serialize writes.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Torleren.Platform.Transport.Authentication
{
    public sealed class User : IUser, ISelfSerializable
    {
        public string UserName { get; private set; }

        public IEnumerable<RoleIdentity> Roles { get; private set; }
        public User(string userName, IEnumerable<RoleIdentity> roles)
        {
            UserName = userName;
            Roles = roles;
        }
        
        public int Serialize(BinaryWriter bw, MessageVersion version)
        {
            int length = 0;
            bw.Write(UserName);
            length += SerializationHelper.GetByteCount(UserName, Encoding.UTF8);
            // The flag keeps null and empty apart: null roles round-trip as null, while an empty
            // list writes a count of 0 and comes back as an empty list.
            bool wroteRoles = Roles != null;
            bw.Write(wroteRoles);
            length += sizeof(bool);
            if (wroteRoles)
            {
                // Count() and the foreach each enumerate Roles, so a lazily computed sequence must
                // yield the same items both times or the written count will not match.
                bw.Write(Roles.Count());
                length += sizeof(int);
                foreach (RoleIdentity roleIdentity in Roles)
                {
                    length += roleIdentity.Serialize(bw, version);
                }
            }
            return length;
        }

        public int Deserialize(BinaryReader br, MessageVersion version)
        {
            int length = 0;
            UserName = br.ReadString();
            length += SerializationHelper.GetByteCount(UserName, Encoding.UTF8);
            bool readRoles = br.ReadBoolean();
            length += sizeof(bool);
            List<RoleIdentity> roles = readRoles ? new List<RoleIdentity>() : null;
            if (readRoles)
            {
                int count = br.ReadInt32();
                length += sizeof(int);
                while (count-- > 0)
                {
                    // Deserialize overwrites this placeholder's empty name and domain.
                    RoleIdentity roleIdentity = new RoleIdentity(string.Empty);
                    length += roleIdentity.Deserialize(br, version);
                    roles.Add(roleIdentity);
                }
            }
            Roles = roles;
            return length;
        }
        public int Size(MessageVersion version)
        {
            int length = SerializationHelper.GetByteCount(UserName, Encoding.UTF8) + sizeof(bool);
            if (Roles != null)
            {
                length += sizeof(int);
                foreach (RoleIdentity roleIdentity in Roles)
                {
                    length += roleIdentity.Size(version);
                }
            }
            return length;
        }
    }
}
