namespace MELTALIX.ManagedUtilCommon
{
    /// <summary>Errors of the legacy alarm client functions (Cicode error numbers).</summary>
    public enum AlarmClientLegacyError
    {
        BadArgument = 274,
        InvalidHandle = 275,
        InvalidView_ = 276,
        AlarmCurrentViewDoesNotSupportBoundaries = 277,
        AdaptorCommandSessionNotFound = 278
    }
}
