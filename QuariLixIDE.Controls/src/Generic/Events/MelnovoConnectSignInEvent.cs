/*
 * Carries whether the user is signed in; the flag is set only in the constructor.
 */
namespace JaldeMex.ValraRio.Controls.Generic.Events
{
    internal class MelnovoConnectSignInEvent
    {
        public MelnovoConnectSignInEvent(bool userSignedIn)
        {
            this.UserSignedIn = userSignedIn;
        }

        public bool UserSignedIn { get; private set; }
    }
}
