namespace JaldeMex.ValraRio.Services
{
    /// <summary>
    /// Responses to a can pack request sent to the drawing window.
    /// </summary>
    public enum CanPackDrawResponse
    {
        /// <summary>
        /// Zero allows the pack; one refuses it.
        /// </summary>
        Ok = 0,
        Denied = 1,
    }
}
