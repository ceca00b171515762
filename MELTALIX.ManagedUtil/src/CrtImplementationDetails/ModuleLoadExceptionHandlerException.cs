/*
 * An exception that carries two failures: the primary one as InnerException and a second one in
 * NestedException. Both survive serialization through a "NestedException" entry, and ToString
 * prints them in separate labelled blocks.
 */
using System;
using System.Security;
using System.Runtime.Serialization;

namespace CrtImplementationDetails
{
    [Serializable]
    internal class ModuleLoadExceptionHandlerException : ModuleLoadException
    {
        /// <summary>
        /// Initializes a new instance of the ModuleLoadExceptionHandlerException class.
        /// </summary>
        protected ModuleLoadExceptionHandlerException(SerializationInfo info, StreamingContext context)
            :
            base(info, context)
        {
            // Reads the entry that GetObjectData writes; the key string must match in both places,
            // or GetValue throws during deserialization.
            NestedException = (Exception)info.GetValue("NestedException", typeof(Exception));
        }
        /// <summary>
        /// Initializes a new instance of the ModuleLoadExceptionHandlerException class.
        /// </summary>
        public ModuleLoadExceptionHandlerException(string message, Exception innerException, Exception nestedException)
            : base(message, innerException)
        {
            NestedException = nestedException;
        }

        public Exception NestedException {
            get {
                return nestedException;
            }
            set {
                nestedException = value;
            }
        }

        const string formatString =
            "\n" +
            "{0}: {1}\n" +
            "--- Start of primary exception ---\n" +
            "{2}\n" +
            "--- End of primary exception ---\n" +
            "\n" +
            "--- Start of nested exception ---\n" +
            "{3}\n" +
            "--- End of nested exception ---\n";

        public override string ToString()
        {
            // Prints the type name and message on one line, then the primary and nested
            // exceptions, each between start and end markers. A null Message, InnerException or
            // NestedException prints as an empty string rather than failing.
            return string.Format(
                formatString,
                this.GetType(),
                (Message != null) ? Message : string.Empty,
                (InnerException != null) ? InnerException.ToString() : string.Empty,
                (NestedException != null) ? NestedException.ToString() : string.Empty);
        }


        [SecurityCritical]
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            // Stored under the same key that the deserialization constructor reads, with its type
            // declared as Exception.
            info.AddValue("NestedException", NestedException, typeof(Exception));
        }
        private Exception nestedException;
    };
}
