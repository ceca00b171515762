using System;
using System.Security;
using System.Runtime.Serialization;
namespace CrtImplementationDetails
{
    [Serializable]
    internal class ModuleLoadException : Exception
    {
        /// <summary>
        /// Initializes a new instance of the ModuleLoadException class.
        /// </summary>
        protected ModuleLoadException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

        /// <summary>
        /// Initializes a new instance of the ModuleLoadException class.
        /// </summary>
        public ModuleLoadException(string message, Exception innerException) : base(message, innerException)
        {
        }
        /// <summary>
        /// Initializes a new instance of the ModuleLoadException class.
        /// </summary>
        public ModuleLoadException(string message) : base(message)
        {
        }


        /// <summary>
        /// Message text for a failure that occurs after the primary module load error.
        /// </summary>
        public const string Nested = "A nested exception occurred after the primary exception that caused the C++ module to fail to load.\n";
    };
}
