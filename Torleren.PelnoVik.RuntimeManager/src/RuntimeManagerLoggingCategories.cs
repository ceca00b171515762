/*
 * Exposes one shared string constant for other code to reference.
 */
namespace Torleren.PelnoVik.RuntimeManager
{
    public class RuntimeManagerLoggingCategories
    {
        /// <summary>
        /// Same text as the session host name literal in BaseBackEndProxy.
        /// </summary>
        public const string RuntimeManager = "RuntimeManager";
    }
}
