namespace JaldeMex.ValraRio.Controls
{
        /// <summary>
        /// Defines the current mode of the visibility.
        /// </summary>
        public enum GroupState
        {
            /// <summary>
            /// The visibility is currently Normal.
            /// </summary>
            Normal,

            /// <summary>
            /// The visibility is currently Expanded.
            /// </summary>
            Expanded,

            /// <summary>
            /// The visibility is currently Collapsed.
            /// </summary>
            Collapsed,
        }
}
