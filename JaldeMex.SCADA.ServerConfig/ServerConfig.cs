/*
 * Stores one user name and password for the servers in a file in the folder of the product ini
 * file, whose path is looked up again on every access. The two Can... checks only attempt the file
 * operation and turn any exception into false. The getter decodes the second line with DPAPI for
 * the current user and returns both values as read-only secure strings.
 */
namespace JaldeMex.SCADA.ServerConfig
{
    using System;
    using System.IO;
    using System.Security;
    using System.Security.Cryptography;
    using System.Text;
    using Torleren.PelnoVik.InterProcessComms;

    /// <summary>
    /// The default credential the servers of this computer use, kept in ServerCredential.dat beside
    /// the product ini file: the user name on the first line, the password protected for the
    /// current user (DPAPI, base64) on the second.
    /// </summary>
    public static class ServerConfig
    {
        private const string CredentialFileName = "ServerCredential.dat";

        public static bool CanCurrentUserReadServerCredential()
        {
            try
            {
                // The stream is opened only to prove access and is closed at once; a missing file,
                // a missing folder or a denial all end in the catch.
                using (File.OpenRead(CredentialPath))
                {
                    return true;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static bool CanCurrentUserSetServerCredential()
        {
            try
            {
                string folder = Path.GetDirectoryName(CredentialPath);
                // A unique name keeps the probe from clashing with an existing file; write access
                // is tested on the folder, not on the credential file itself.
                string probe = Path.Combine(folder, Guid.NewGuid().ToString("N") + ".tmp");
                File.WriteAllText(probe, string.Empty);
                File.Delete(probe);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>False when no credential is stored or it cannot be read by this user.</summary>
        public static bool GetDefaultServerCredential(out SecureString userName, out SecureString password)
        {
            userName = null;
            password = null;
            try
            {
                string[] lines = File.ReadAllLines(CredentialPath);
                // Lines after the second are ignored, and a blank user name counts as no
                // credential.
                if (lines.Length < 2 || lines[0].Trim().Length == 0)
                {
                    return false;
                }
                // CurrentUser scope with no extra entropy means only the account that protected
                // the password can decrypt it; another user, bad base64 or a missing file all
                // return false with both outputs still null.
                byte[] clear = ProtectedData.Unprotect(Convert.FromBase64String(lines[1].Trim()), null, DataProtectionScope.CurrentUser);
                userName = ToSecureString(lines[0].Trim());
                password = ToSecureString(Encoding.UTF8.GetString(clear));
                // Wipes the decrypted bytes once the secure string holds the password.
                Array.Clear(clear, 0, clear.Length);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static string CredentialPath
        {
            get
            {
                var ini = new StringBuilder(260);
                DiskAid.GetTorlerenIniFilePath(ini, ini.Capacity);
                return Path.Combine(Path.GetDirectoryName(ini.ToString()), CredentialFileName);
            }
        }

        private static SecureString ToSecureString(string text)
        {
            var secure = new SecureString();
            foreach (char c in text)
            {
                secure.AppendChar(c);
            }
            secure.MakeReadOnly();
            return secure;
        }
    }
}
