/*
 * Topic id constants for HelpProvider.ShowHelp; Default is sent as an empty string.
 */
namespace JaldeMex.Graphics.Editor
{
    public sealed class HelpTopicId
    {
        public const string Default = "";
        public const string EmbedIndustrialSymbol = "26040";
        public const string IndustrialGraphicEditor = "26050";
    }
}
