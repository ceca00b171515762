namespace JaldeMex.ValraRio.Services
{
    /// <summary>
    /// Responses to a can close request sent to the drawing window.
    /// </summary>
    public enum CanCloseDrawResponse
    {
        /// <summary>
        /// Zero means the drawing window agreed to close; non-zero values give the reason for
        /// refusal.
        /// </summary>
        Ok = 0,
        DeniedDirty = 1,
        DeniedUpdate = 2,
    }
}
