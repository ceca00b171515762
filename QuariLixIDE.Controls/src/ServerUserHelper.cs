using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using JaldeMex.ValraRio.Services;

namespace JaldeMex.ValraRio.Controls
{
    /// <summary>
    /// Helper to encapsulate the hashing and salting logic related to the server user record and
    /// to keep in sync with the ascexec / toolkit equivalent (TorlerenCS / CtUser.cs)
    /// </summary>
    /// <remarks>
    /// Moved here after being removed from the the CtApi-based InfoServer class, thus there is no 4.5 CS version to refer back to
    /// </remarks>
    public static class ServerUserHelper
    {
        /// <summary>
        /// This mirrors the native FILETIME layout, with the low word first, so it can be filled by
        /// GetSystemTimeAsFileTime.
        /// </summary>
        private struct FileTime
        {
            private readonly uint dateTimeLow;
            private readonly uint dateTimeHigh;

            /// <summary>
            /// The two halves are combined into one 64-bit value, written as lowercase hex
            /// without padding, matching the native I64x format.
            /// </summary>
            public override string ToString() => $"{(((ulong)dateTimeHigh << 32) | dateTimeLow):x}";
        }

        public enum PasswordVersionEnum
        {
            Legacy,
            DoubleHash,
            HmacSha1
        }

        /// <summary>
        /// Determine appropriate version of ASC password algorithm
        /// </summary>
        /// <remarks>
        /// Kept in lock-step to the ascexec / toolkit counterpart (TorlerenCS / CtUser.cs)
        /// </remarks>
        public static PasswordVersionEnum GetPasswordVersion(this IAsbClientManager asbClientManager)
        {
            // Check user has specified an earlier version
            //
            if (asbClientManager == null
                || asbClientManager.IniFile == null
                || int.TryParse(asbClientManager.IniFile.GetString("LAN", "EarliestLegacyVersion", 7500.ToString()), out int EarliestLegacyVersion) == false
                || EarliestLegacyVersion >= 7500)
            {
                return PasswordVersionEnum.HmacSha1;
            }

            return PasswordVersionEnum.Legacy;
        }

        /// <summary>
        /// Encrypts password with randomly-generated seed
        /// </summary>
        /// <remarks>
        /// Kept in lock-step to the ascexec / toolkit equivalent (TorlerenCS / CtUser.cs)
        /// </remarks>
        /// <param name="source">Clear-text password string</param>
        /// <param name="seed">Seed used as the secret key or salt. This needs to be random for security, but also
        /// for backwards compatibility to generate the Legacy and DoubleHash password versions,
        /// this is set to an empty string prior to the HmacSha1-length inputs used in operations in
        /// the corresponding server authentication</param>
        /// <param name="version">The targetted version that the password hash ought to confirm to</param>
        /// <returns>Encrypted format:  "%1!s!%2!I64x!"</returns>
        public static string StrEncryptPasswordEx(SecureString source, string seed, PasswordVersionEnum version)
        {
            // The output is the hash followed by the timestamp with no separator, so a reader must
            // split it by the fixed length of each part.
            var encoded = new StringBuilder(256);

            switch (version)
            {
                case PasswordVersionEnum.Legacy:
                    encoded.Append(LegacyEncrypt(source));
                    break;

                case PasswordVersionEnum.DoubleHash:
                    {
                        // DoubleHash feeds the legacy hash output, as text, into the HMAC as if it
                        // were the password.
                        var hash1 = LegacyEncrypt(source);
                        var hash1SecStr = new SecureString();

                        foreach (var chr in hash1)
                        {
                            hash1SecStr.AppendChar(chr);
                        }

                        encoded.Append(GenerateHmacSha1Hash(hash1SecStr, seed));
                        break;
                    }

                case PasswordVersionEnum.HmacSha1:
                    encoded.Append(GenerateHmacSha1Hash(source, seed));
                    break;
            }

            // A timestamp is appended for every version, including Legacy.
            encoded.Append(GenerateTimestamp());

            return encoded.ToString();
        }

        public static string GenerateSeed()
        {
            var bytes = new byte[16];

            using (var generator = new RNGCryptoServiceProvider())
            {
                generator.GetBytes(bytes);
            }

            // 16 random bytes become 32 uppercase hex characters.
            return ToHexString(bytes);
        }

        /// <summary>
        /// Perform encrypted (hash) comparison of two secure strings
        /// </summary>
        /// <remarks>
        /// Functionally equivalent to the native strCompare() (TorlerenCS / CtApi.cpp)
        /// , except that the current implementation is using the legacy algorithm which 
        /// doesn't benefit from the seed and timestamp salt operations
        /// </remarks>
        public static bool IsEqualTo(this SecureString ss1, SecureString ss2) =>
            LegacyEncrypt(ss1) == LegacyEncrypt(ss2);

        private static string GenerateTimestamp()
        {
            GetSystemTimeAsFileTime(out var timestamp);

            return timestamp.ToString();
        }

        /// <summary>
        ///  The Torleren username/password pairing for any non-domain user management operations
        /// </summary>
        [DllImport("CtUtil32.dll", EntryPoint = "strEncryptPassword")]
        private static extern void StrEncryptPassword(StringBuilder encoded, IntPtr source);

        private static string LegacyEncrypt(this SecureString source)
        {
            var encoded = new StringBuilder(128);

            // The ANSI copy is zeroed as it is freed, so the clear text does not stay in unmanaged
            // memory.
            var ansiPassword = Marshal.SecureStringToGlobalAllocAnsi(source);
            StrEncryptPassword(encoded, ansiPassword);
            Marshal.ZeroFreeGlobalAllocAnsi(ansiPassword);

            return encoded.ToString();
        }

        /// <summary>
        /// Pure .NET equivalent to the native PKCS5_PBKDF2_HMAC_SHA1() function in CtApi.cpp
        /// of the third-party kernel OpenSSL
        /// </summary>
        /// <param name="seed">
        /// The seed for the HMacSha1, which is also used for the key in the encryption, it can be
        /// any size, but was passed through from the server code as a 16-byte, c-style null-terminated
        /// char* string.
        /// Note that in the current ASB api, we haven't supplied a direction for any alternative other than
        /// to zero-length seed as required for the logic within the LoginHistoryAction, so that
        /// users of RuntimeLogin() will be implicitly using the weaker hash legacy comparison
        /// </param>
        private static string GenerateHmacSha1Hash(this SecureString source, string seed)
        {
            var passwordBytes = ToByteArray(source);
            // The seed is used as ASCII key bytes; an empty seed gives an empty HMAC key.
            var seedBytes = Encoding.ASCII.GetBytes(seed);

            // Native OpenSSL code uses the EVP_sha encoding initialisation vector with HMAC-SHA0 if required
            //
            var hmacSha1 = new HMACSHA1(seedBytes);
            var hash = hmacSha1.ComputeHash(passwordBytes);

            // The plaintext data could still remain elsewhere, so clear it directly here
            //
            System.Array.Clear(passwordBytes, 0, passwordBytes.Length);

            // The 20-byte SHA-1 result becomes 40 uppercase hex characters.
            return hash.ToHexString();
        }

        private static byte[] ToByteArray(this SecureString source)
        {
            // Note that ToByteArray() from within the .NET ASC-specific framework is returning wide-character differences especially in the last position, so this needs slightly modified translation
            //
            var length = source.Length;
            // One byte per character is copied, which assumes the ANSI conversion is single-byte.
            var bytes = new byte[length];
            IntPtr ansiPassword = Marshal.SecureStringToGlobalAllocAnsi(source);
            Marshal.Copy(ansiPassword, bytes, 0, length);
            Marshal.ZeroFreeGlobalAllocAnsi(ansiPassword);
            
            return bytes;
        }

        private static string ToHexString(this byte[] byteArray)
        {
            var hex = new StringBuilder(byteArray.Length * 2);

            foreach (byte b in byteArray)
            {
                // Uppercase hex is used so that the output matches the server-side format
                // character for character.
                hex.AppendFormat("{0:X2}", b);
            }

            return hex.ToString();
        }

        [DllImport("kernel32")]
        private static extern void GetSystemTimeAsFileTime(out FileTime systemTimeAsFileTime);
    }
}
