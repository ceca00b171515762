using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using JetBrains.Annotations;
using JaldeMex.Common.DialogService;
using JaldeMex.Common.ThrowHelper;
using JaldeMex.ValraRio.Services;

namespace JaldeMex.ValraRio.Controls
{
    /// <summary>
    /// The dialog box backing the SetPasswordDialogView UserControl
    /// </summary>
    /// <description>
    /// Holds the view model for setting password(s) and the OK command defintion.
    /// </description>
    public sealed class SetPasswordDialog : BusyModalDialogBase, ISetPassword
    {
        // ===================================================================
        #region Private Members

        /// <summary>
        /// List of IClientEntities whose password will be changed
        /// </summary>
        private readonly List<IClientEntity> entities;

        /// <summary>
        /// The property that holds the new password value
        /// </summary>
        private SecureString newPassword;

        /// <summary>
        /// The property that hold the confirmed password value
        /// </summary>
        private SecureString confirmPassword;

        #endregion

        // ===================================================================
        #region Public Methods

        /// <summary>
        /// one argument constructor
        /// </summary>
        /// <param name="entities">List of IClientEntity currently selected in the UI</param>
        public SetPasswordDialog([NotNull] IEnumerable<IClientEntity> entities) : base(true)
        {
            // The list is copied, so later changes to the caller's sequence do not affect which
            // users get the password.
            ThrowHelper.ThrowIfArgumentNull(entities, "entities");
            this.entities = entities.ToList();
            this.MinWidth = 450;
            this.MinHeight = 150;
            // New passwords default to HmacSha1 unless a caller sets PasswordVersion before OK
            // runs.
            this.PasswordVersion = ServerUserHelper.PasswordVersionEnum.HmacSha1;
        }

        #endregion

        // ===================================================================
        #region Public Properties

        /// <summary>
        /// Gets or sets the version-user to generate the salt/password combination (normal or HMAC_SHA1)
        /// </summary>
        public ServerUserHelper.PasswordVersionEnum PasswordVersion { get; set; }

        /// <summary>
        /// Gets the dialog title
        /// </summary>
        public override string Title => Resources.Entity_SetPassword_Title;

        /// <summary>
        /// Gets or sets the new password
        /// </summary>
        public SecureString NewPassword
        {
            // Read only inside this class so the SecureString is not exposed through binding.
            private get => this.newPassword;
            set
            {
                this.newPassword = value;

                // Raise change notification for all relevant propeties
                // because all are related to the password change.
                this.RaisePropertyChanged(nameof(ArePasswordsEntered));
                // Each derived flag depends on both passwords, so all three are raised whenever
                // either one changes.
                this.RaisePropertyChanged(nameof(DoEnteredPasswordsMismatch));
                this.RaisePropertyChanged(nameof(IsOkEnabled));
            }
        }

        /// <summary>
        /// Get or Sets the password confirmation
        /// </summary>
        public SecureString ConfirmPassword
        {
            private get => this.confirmPassword;
            set
            {
                this.confirmPassword = value;

                // Raise change notification for all relevant propeties
                // because all are related to the password change.
                this.RaisePropertyChanged(nameof(this.ArePasswordsEntered));
                this.RaisePropertyChanged(nameof(DoEnteredPasswordsMismatch));
                this.RaisePropertyChanged(nameof(IsOkEnabled));
            }
        }

        /// <summary>
        /// Returns true when both password and password confirmation have values
        /// </summary>
        /// <description>
        /// Used to decide if the password confirmation mismatch error should be displayed.
        /// </description>
        public bool ArePasswordsEntered => 
            this.NewPassword != null && this.NewPassword.Length > 0 &&
            this.ConfirmPassword != null && this.ConfirmPassword.Length > 0;

        /// <summary>
        /// Gets a value indicating if the both passwords have been entered and they do not match
        /// </summary>
        public bool DoEnteredPasswordsMismatch => ArePasswordsEntered && !ServerUserHelper.IsEqualTo(NewPassword, ConfirmPassword);

        /// <summary>
        /// Gets a value indicating if the OK button is enabled
        /// </summary>
        public bool IsOkEnabled => ArePasswordsEntered && !DoEnteredPasswordsMismatch;

        /// <summary>
        /// Gets the response buttons for this dialog
        /// </summary>
        public override IEnumerable<DialogResponseButton> ResponseButtons => new[]
        {
            new DialogResponseButton("OkButton", OkAction) {IsEnabledProperty = nameof(IsOkEnabled)},
            new DialogResponseButton("CancelButton")
        };

        #endregion

        // ===================================================================
        #region Event Handlers

        /// <summary>
        /// Binded Action to the OK button
        /// </summary>
        /// <returns>Returns true when the OK action succesfully executes</returns>
        private bool OkAction()
        {
            // Each entity gets its own fresh salt, so users given the same password end up with
            // different stored values.
            foreach (var entity in this.entities)
            {
                // generate the salt to prepare the ServerUser update statement
                var salt = ServerUserHelper.GenerateSeed();
                // The password is combined with this entity's salt under the selected version;
                // SEED, PASSWORD and PWD_VER must be written together so the stored value can be
                // checked later.
                var passwdWithSalt = ServerUserHelper.StrEncryptPasswordEx(this.NewPassword, salt, this.PasswordVersion);

                ((IClientEntityMutator) entity).UpdateField("SEED", salt);
                ((IClientEntityMutator) entity).UpdateField("PASSWORD", passwdWithSalt);
                ((IClientEntityMutator) entity).UpdateField("PWD_VER", ((int)PasswordVersion).ToString());
            }

            // Always reports success, so the dialog closes once the fields are updated.
            return true;
        }

        #endregion
    }
}
