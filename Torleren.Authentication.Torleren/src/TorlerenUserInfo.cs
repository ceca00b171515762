namespace Torleren.Authentication.Torleren
{
    using global::Torleren.Platform.Transport.Authentication;
    using global::Torleren.Platform.Tasks;
    using System;
    using System.Net;

    /// <summary>
    /// Represents authentication user information for Torleren.
    /// </summary>
    public class TorlerenUserInfo : IUserInfo<TorlerenCredential>
    {
        /// <summary>
        /// Holds the user name and, in its Password slot, the password hash as hex text.
        /// </summary>
        private NetworkCredential m_userCredential;
        /// <summary>
        /// Unsigned here, while TorlerenCredential stores the login id as a nullable signed int.
        /// </summary>
        private UInt32 m_loginId;
        private String m_passwordSeed;
        private Nullable<PasswordVersionType> m_passwordVersion;

        /// <summary>
        /// Gets the user name.
        /// </summary>
        /// <value>The user name.
        /// </value>
        public virtual String UserName
        {
            get
            {
                // Never null-checks the credential because both constructors always create it.
                String result = m_userCredential.UserName;
                GC.KeepAlive(this);
                return result;
            }
        }

        /// <summary>
        /// Gets the login id.
        /// </summary>
        /// <value>The login id.
        /// </value>
        public UInt32 LoginId
        {
            get
            {
                return this.m_loginId;
            }
        }

        /// <summary>
        /// Gets or sets the password hash.
        /// </summary>
        /// <value>The password hash.
        /// </value>
        internal String PasswordHash
        {
            get
            {
                // Starts as an empty string until a caller sets the hash.
                String result = m_userCredential.Password;
                GC.KeepAlive(this);
                return result;
            }
            set
            {
                m_userCredential.Password = value;
                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// Gets or sets the password seed.
        /// </summary>
        /// <value>The password seed.
        /// </value>
        internal String PasswordSeed
        {
            get
            {
                return this.m_passwordSeed;
            }
            set
            {
                this.m_passwordSeed = value;
            }
        }

        /// <summary>
        /// Gets or sets the password version.
        /// </summary>
        /// <value>The password version.
        /// </value>
        internal Nullable<PasswordVersionType> PasswordVersion
        {
            get
            {
                return this.m_passwordVersion;
            }
            set
            {
                this.m_passwordVersion = value;
            }
        }

        internal TorlerenUserInfo(String userName, UInt32 loginId)
        {
            m_userCredential = new NetworkCredential(userName, String.Empty);
            this.m_loginId = loginId;
        }

        internal unsafe TorlerenUserInfo(sbyte* userName, UInt32 loginId)
        {
            // Reads a null-terminated native string; userName must point at valid memory.
            m_userCredential = new NetworkCredential(new String(userName), String.Empty);
            this.m_loginId = loginId;
        }
    }
}
