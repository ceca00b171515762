namespace JaldeMex.ValraRio.Controls
{
        /// <summary>
        /// Defines the ErrorCountState enum.
        /// </summary>
        public enum ErrorCountState
        {
            /// <summary>
            /// The error count is still calculating.
            /// </summary>
            Calculating,

            /// <summary>
            /// The object being calculated is yet not compiled.
            /// </summary>
            NotCompiled,

            /// <summary>
            /// The Object being calculated has been compiled.
            /// </summary>
            IsCompiled,

            /// <summary>
            /// The Object being calculated has errors.
            /// </summary>
            HasErrors,
        }
}
