/// <summary>
/// Holds the logging category name used for platform host log entries.
/// </summary>
public class PlatformHostLoggingCategories
{
    public const string PlatformHost = "PlatformHost";
}
