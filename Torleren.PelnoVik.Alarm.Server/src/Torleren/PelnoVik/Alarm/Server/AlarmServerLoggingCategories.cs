/*
 * Holds two shared static strings, each equal to its own field name.
 */
namespace Torleren.PelnoVik.Alarm.Server
{
    public class AlarmServerLoggingCategories
    {
        public static string AlarmServer = "AlarmServer";
        public static string AlarmEngine = "AlarmEngine";
    }
}
