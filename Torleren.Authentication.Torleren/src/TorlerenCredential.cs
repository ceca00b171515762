namespace Torleren.Authentication.Torleren
{
    using global::Torleren.Platform.Transport.Authentication;
    using System.Net;
    using System;
    using System.Security;
    using System.Runtime.CompilerServices;

    /// <summary>
    /// Represents a authentication credential for Torleren. This is a wrapper for a NetworkCredential object that also
    /// contains the password in a hash form.
    /// </summary>
    public class TorlerenCredential : ICredential
    {
        /// <summary>
        /// Stays null unless a constructor that takes a login id was used or the setter has been
        /// called.
        /// </summary>
        private Nullable<int> m_loginId;
        /// <summary>
        /// Set only by the plain-password constructors; a credential holds either this or the hash
        /// form, never both from construction.
        /// </summary>
        private NetworkCredential m_userCredential;
        /// <summary>
        /// Set only by the hash constructors; its Password holds the hash as uppercase hex text,
        /// not the raw bytes.
        /// </summary>
        private NetworkCredential m_userCredentialHash;

        internal String UserName
        {
            get
            {
                // Prefers the plain credential's name and falls back to the hash credential's;
                // empty when neither is set, as with the parameterless constructor.
                String result = (this.m_userCredential == null) ? ((this.m_userCredentialHash == null) ? String.Empty : this.m_userCredentialHash.UserName) : this.m_userCredential.UserName;
                GC.KeepAlive(this);
                return result;
            }
        }

        internal String Password
        {
            get
            {
                // Empty for hash-only credentials, so callers cannot tell "no password" from an
                // empty password without checking PasswordIsNullOrEmpty.
                String result = (this.m_userCredential == null) ? String.Empty : this.m_userCredential.Password;
                GC.KeepAlive(this);
                return result;
            }
        }

        internal String PasswordHash
        {
            get
            {
                // Returns hex text, for example bytes 0x0A 0xFF give "0AFF"; use
                // HashDataHelper.StringToBytes to get the bytes back.
                String result = (this.m_userCredentialHash == null) ? String.Empty : this.m_userCredentialHash.Password;
                GC.KeepAlive(this);
                return result;
            }
        }

        internal Nullable<int> LoginId
        {
            get
            {
                return this.m_loginId;
            }
            set
            {
                this.m_loginId = value;
            }
        }

        internal Boolean PasswordIsNullOrEmpty
        {
            get
            {
                // True when only a hash was supplied, since the plain credential is null in that
                // case.
                Boolean result = (this.m_userCredential == null) || (String.IsNullOrEmpty(this.m_userCredential.Password));
                GC.KeepAlive(this);
                return result;
            }
        }

        internal Boolean PasswordHashIsNullOrEmpty
        {
            get
            {
                Boolean result = (this.m_userCredentialHash == null) || (String.IsNullOrEmpty(this.m_userCredentialHash.Password));
                GC.KeepAlive(this);
                return result;
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="TorlerenCredential" /> class.
        ///
        /// </summary>
        /// <param name="userName">User name.
        /// </param>
        /// <param name="passwordHash">Password hash.
        /// </param>
        /// <param name="loginId">Login id..
        /// </param>
        public unsafe TorlerenCredential(sbyte* userName, sbyte* passwordHash, UInt32 loginId)
            : this(new String(userName), HashDataHelper.NativeStringToBytes(passwordHash), (Int32)loginId)
        {
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="TorlerenCredential" /> class.
        ///
        /// </summary>
        /// <param name="userName">User name.
        /// </param>
        /// <param name="passwordHash">Password hash.
        /// </param>
        /// <param name="loginId">Login id..
        /// </param>
        public TorlerenCredential(String userName, Byte[] passwordHash, Int32 loginId)
        {
            // A null hash becomes an empty string here, so PasswordHashIsNullOrEmpty reports true
            // rather than throwing.
            m_userCredentialHash = new NetworkCredential(userName, HashDataHelper.BytesToString(passwordHash));
            // The native constructor casts its unsigned id to Int32, so ids above Int32.MaxValue
            // arrive here negative.
            m_loginId = loginId;
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="TorlerenCredential" /> class.
        /// </summary>
        /// <param name="userName">User name.
        /// </param>
        /// <param name="passwordHash">Password hash.
        /// </param>
        public TorlerenCredential(String userName, Byte[] passwordHash)
        {
            // Leaves the login id null, unlike the overload that takes one.
            m_userCredentialHash = new NetworkCredential(userName, HashDataHelper.BytesToString(passwordHash));
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="TorlerenCredential" /> class.
        /// </summary>
        /// <param name="userCredential">User credential.
        /// </param>
        public TorlerenCredential(NetworkCredential userCredential)
        {
            // Copies the name and secure password into a new NetworkCredential instead of keeping
            // the caller's object. A null argument throws here.
            m_userCredential = new NetworkCredential(userCredential.UserName, userCredential.SecurePassword);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="TorlerenCredential" /> class.
        /// </summary>
        /// <param name="userName">User name..
        /// </param>
        /// <param name="password">Password..
        /// </param>
        public TorlerenCredential(String userName, String password)
        {
            m_userCredential = new NetworkCredential(userName, password);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="TorlerenCredential" /> class.
        /// </summary>
        public TorlerenCredential()
        {
        }

        /// <summary>
        /// Registers this instance.
        /// </summary>
        public virtual void Register()
        {
            // Delegates to FendaTra; this instance's state is not passed.
            FendaTra.Register();
            GC.KeepAlive(this);
        }
    }
}
