namespace Torleren.PelnoVik.User
{
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.Runtime.ExceptionServices;
    using System.Runtime.InteropServices;
    using System.Text;
    using System.Security.Authentication;
    using System.Security.Principal;
    using Torleren.PelnoVik.RuntimeConfiguration;
    using Torleren.Platform.Transport;

    /// <summary>
    /// Supports connections using a username and password.
    /// </summary>
    public class TorlerenUser : IUser, IEquatable<TorlerenUser>, IDisposable
    {
        // Cache the user name for doing equality comparisons
        private string _userName;
        /// <summary>
        /// Set only by code outside the constructor; it stays false for users built here, so
        /// WinUserInfo throws for them.
        /// </summary>
        private bool _isWinUser;
        private short _hUser;
        private int _winUserInfoSize;
        /// <summary>
        /// Unmanaged block released through Module1.xv when the user is disposed or finalized; the
        /// pointer is null for non-Windows users.
        /// </summary>
        private unsafe USERINFO_VAR* _winUserInfo;
        private int _localeId;
        private bool _isClient;

        /// <summary>
        /// Initialises an instance of a user.
        /// </summary>
        /// <param name="userName">The users login name.</param>
        /// <param name="hUser">The user handle.</param>
        /// <param name="localeId">The users locale</param>
        /// <param name="isClient">Whether the user is an alarm client or not.</param>
        public unsafe TorlerenUser(string userName, short hUser, int localeId, [MarshalAs(UnmanagedType.U1)] bool isClient)
        {
            _userName = userName;
            _isWinUser = false;
            _hUser = hUser;
            _winUserInfoSize = 0;
            _localeId = localeId;
            _isClient = isClient;
            // Starts null so freeing is a no-op until Windows user information is attached.
            _winUserInfo = (USERINFO_VAR*)0;
        }

        /// <summary>
        /// Cleans up the object's resources.
        /// </summary>
        ~TorlerenUser()
        {
            // Finalizer path also frees the Windows user information, so a user that is never
            // disposed still releases it.
            Dispose(false);
        }

        /// <summary>
        /// Gets the users name.
        /// </summary>
        public virtual string UserName { get { return _userName; } }

        /// <summary>
        /// Gets the users locale.
        /// </summary>
        public virtual int LocaleId { get { return _localeId; } }

        /// <summary>
        /// Gets a value indicating whether the user is by windows principal.
        /// </summary>
        public virtual bool IsWinUser { [return: MarshalAs(UnmanagedType.U1)] get { return _isWinUser; } }

        /// <summary>
        /// Gets information about the windows user (valid if IsWinUser is true).
        /// </summary>
        public virtual unsafe USERINFO_VAR* WinUserInfo
        {
            get
            {
                // Non-Windows users have no user information block, so reading it is refused
                // rather than returning a null pointer.
                if (_isWinUser)
                {
                    return _winUserInfo;
                }

                throw new InvalidOperationException();
            }
        }

        /// <summary>
        /// Gets the users handle.
        /// </summary>
        public virtual short UserHandle { get { return _hUser; } }

        /// <summary>
        /// Gets a value indicating whether the user is an alarm client or not.
        /// </summary>
        public virtual bool IsClient { [return: MarshalAs(UnmanagedType.U1)] get { return _isClient; } }

        /// <summary>
        /// Compares another user against this user, ignoring the alarm client setting.
        /// </summary>
        /// <param name="other">The user to compare against.</param>
        /// <returns>Whether the users are the same (ignoring the alarm client setting).</returns>  
        [return: MarshalAs(UnmanagedType.U1)]
        public bool EqualsIgnoreIsClient(TorlerenUser other)
        {
            // Return false if passed null.
            if (Object.ReferenceEquals(other, null))
            {
                GC.KeepAlive(this);
                return false;
            }

            bool returnValue;

            // A user is determined as being unique based on user name, user isWin setting, user handle and locale
            // Reuse is possible so handle must be checked.
            if (((other._isWinUser == _isWinUser) && (other._hUser == _hUser) && (other._localeId == _localeId)) &&
                (String.Equals(other._userName, _userName, StringComparison.InvariantCultureIgnoreCase)))
            {
                returnValue = true;
            }
            else
            {
                returnValue = false;
            }

            GC.KeepAlive(this);
            return returnValue;
        }

        /// <summary>
        /// Gets the serialised size of the user.
        /// </summary>
        /// <param name="version">The version of the connection.</param>
        /// <returns>The serialised size.</returns>
        public virtual int Size(MessageVersion version)
        {
            int result = 0;

            if (_isWinUser)
            {
                // Windows users add the user information bytes plus 7 fixed bytes; e.g. a 5-byte
                // UTF-8 name with 20 bytes of info gives 32 before version extras.
                result = SerializationHelper.GetByteCount(_userName, Encoding.UTF8) + _winUserInfoSize + 7;
            }
            else
            {
                // Plain users carry 3 fixed bytes beyond the name; a 5-byte name gives 8 before
                // version extras.
                result = SerializationHelper.GetByteCount(_userName, Encoding.UTF8) + 3;
            }

            // Connections at or above this version add 4 bytes, and at or above the next check 1
            // more, so a plain 5-byte name reaches 13 on the newest format.
            if (version >= ProductVersion.VERSION_V750_REV_0)
            {
                result += 4;
            }

            if (version >= ProductVersion.VERSION_V750_REV_4)
            {
                result += 1;
            }

            GC.KeepAlive(this);
            return result;
        }

        /// <summary>
        /// Gets the hash code for this instance.
        /// </summary>
        /// <returns>The hash code associated with this instance.</returns>
        public override Int32 GetHashCode()
        {
            // Hashes only the upper-cased name so it stays consistent with the case-insensitive
            // equality; throws if the name is null.
            int result = _userName.ToUpper().GetHashCode();
            GC.KeepAlive(this);
            return result;
        }

        /// <summary>
        /// Compares this user to another. Needed as a "new" method.
        /// </summary>
        /// <param name="obj">The user object to compare to.</param>
        /// <returns>Whether the two users are the same.</returns>
        [return: MarshalAs(UnmanagedType.U1)]
        public override bool Equals(object obj)
        {
            // A non-user object becomes null here and so compares unequal.
            return Equals(obj as TorlerenUser);
        }

        /// <summary>
        /// Compares another user against this user.
        /// </summary>
        /// <param name="other">The user to compare against.</param>
        /// <returns>Whether the users are the same.</returns>  
        [return: MarshalAs(UnmanagedType.U1)]
        public virtual bool Equals(TorlerenUser other)
        {
            // Return false if passed null.
            if (Object.ReferenceEquals(other, null))
            {
                GC.KeepAlive(this);
                return false;
            }

            bool returnValue;

            // A user is determined as being unique based on its user name, user isWin setting, user handle,
            // locale and isClient setting
            // Reuse is possible so handle must be checked.
            if (((other._isWinUser == _isWinUser) && (other._hUser == _hUser) && (other._localeId == _localeId)) &&
                (other.IsClient == _isClient) &&
                (String.Equals(other._userName, _userName, StringComparison.InvariantCultureIgnoreCase)))
            {
                returnValue = true;
            }
            else
            {
                returnValue = false;
            }

            GC.KeepAlive(this);
            return returnValue;
        }

        /// <summary>
        /// Compares two users.
        /// </summary>
        /// <param name="target1">The first user.</param>
        /// <param name="target2">The second user.</param>
        /// <returns>Whether the users are the same.</returns>
        [return: MarshalAs(UnmanagedType.U1)]
        public static bool operator ==(TorlerenUser target1, TorlerenUser target2)
        {
            // Return true if both are null.
            if (Object.ReferenceEquals(target1, null))
            {
                // Two nulls are equal; a null on the left only equals a null on the right.
                return Object.ReferenceEquals(target2, null);
            }

            return target1.Equals(target2);
        }

        /// <summary>
        /// Compares two users.
        /// </summary>
        /// <param name="target1">The first user.</param>
        /// <param name="target2">The second user.</param>
        /// <returns>Whether the users are different.</returns>
        [return: MarshalAs(UnmanagedType.U1)]
        public static bool operator !=(TorlerenUser target1, TorlerenUser target2)
        {
            return (target1 == target2) ? false : true;
        }

        /// <summary>
        /// Releases the windows user information.
        /// </summary>
        private unsafe void FreeWinUserInfo()
        {
            // Only Windows users own an unmanaged block to release.
            if (_isWinUser && _winUserInfo != (USERINFO_VAR*)0)
            {
                Module1.xv(_winUserInfo);
                _winUserInfo = (USERINFO_VAR*)0;
            }

            GC.KeepAlive(this);
        }

        /// <summary>
        /// Cleans up the object's resources.
        /// </summary>
        /// <param name="disposing">Indicate if the resources need disposing.</param>
        [HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            // Both branches free the same unmanaged block because it is not a managed resource;
            // managed state needs no extra cleanup.
            if (disposing)
            {
                FreeWinUserInfo();
            }
            else
            {
                FreeWinUserInfo();
            }
        }

        /// <summary>
        /// Disposes the user.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            // Freeing is already done, so the finalizer is skipped to avoid a second release.
            GC.SuppressFinalize(this);

            GC.KeepAlive(this);
        }

#pragma warning disable SA1401 // Fields must be private
        /// <summary>
        /// default locale, means en-us
        /// </summary>
        public static uint DefaultLocaleId = (uint)1033;
#pragma warning restore SA1401 // Fields must be private
    }
}
