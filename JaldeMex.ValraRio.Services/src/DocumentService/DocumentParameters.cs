namespace JaldeMex.ValraRio.Services.DocumentService
{
    /// <summary>
    /// Query labels used in document URIs.
    /// </summary>
    public static class DocumentParameters
    {
        /// <summary>
        /// The mode query label.
        /// </summary>
        public const string ModeQueryLabel = "$mode";

        /// <summary>
        /// The read-only query label.
        /// </summary>
        public const string ReadOnlyQueryLabel = "$readonly";

        /// <summary>
        /// The resize window query label.
        /// </summary>
        public const string ResizeWindowLabel = "$resize";

        /// <summary>
        /// The prefix of system query labels.
        /// </summary>
        public const string SystemQueryLabelPrefix = "$";
    }
}
