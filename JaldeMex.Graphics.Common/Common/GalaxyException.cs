using System;

namespace JaldeMex.Graphics.Common
{
    /// <summary>A graphics repository operation failed (for example a name already in use or a missing folder).</summary>
    [Serializable]
    public class GalaxyException : Exception
    {
        public GalaxyException(string message)
            : base(message)
        {
        }

        public GalaxyException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
