namespace JaldeMex.AlmCommon
{
    /// <summary>The state reported for the highest-priority alarms of a count (the legacy count functions).</summary>
    public static class AlarmPriorityState
    {
        public enum State : short
        {
            Invalid = 0,
            ActiveUnack = 1,
            ActiveAck = 2,
            InactiveUnack = 3,
            Disabled = 4
        }
    }

    /// <summary>Whether a legacy alarm count reports its errors.</summary>
    public static class AlarmCountError
    {
        public enum Mode
        {
            Disabled,
            DisplayErrors
        }
    }

    /// <summary>Whether a legacy alarm count may answer from its cached count.</summary>
    public static class AlarmCountBlock
    {
        public enum Mode
        {
            RunQuery,
            FromCache
        }
    }
}
