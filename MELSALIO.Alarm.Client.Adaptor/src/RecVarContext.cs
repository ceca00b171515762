namespace JaldeMex.Alarm.Client.Adaptor
{
    /// <summary>
    /// values indicated the type of call to get or set value.
    /// </summary>
    public enum RecVarContext
    {
        /// <summary>
        /// Get Delay for Service Alarms
        /// </summary>
        DelayGet,

        /// <summary>
        /// Set Delay for Service Alarms
        /// </summary>
        DelaySet,

        /// <summary>
        /// Get threshold
        /// </summary>
        ThresholdGet,

        /// <summary>
        /// Set threshold
        /// </summary>
        ThresholdSet,

        /// <summary>
        /// Field get
        /// </summary>
        FieldGet
    }
}
