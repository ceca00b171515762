/*
 * Carries no data beyond EventArgs; raising the event is the signal.
 */
using System;

namespace JaldeMex.ValraRio.Services
{
    public class PreviewLocationChangingEventArgs : EventArgs
    {
        public PreviewLocationChangingEventArgs()
        {
        }
    }
}
