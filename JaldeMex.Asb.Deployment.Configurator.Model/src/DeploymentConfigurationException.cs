namespace JaldeMex.Asb.Deployment.Configurator.Model
{
    using System;
    using System.Globalization;
    using System.Runtime.Serialization;

    /// <summary>
    /// It allows the developer to handle exceptions for Deployment Configurator.
    /// </summary>
    [Serializable()]
    public class DeploymentConfigurationException : Exception
    {
        /// <summary>
        /// Initializes a new instance of the DeploymentConfigurationException class with serialized data.
        /// </summary>
        /// <param name="serializationInfo">The data for serializing or deserializing this exception.</param>
        /// <param name="streamingContext">The source and destination for this serialization or deserialization.</param>
        protected DeploymentConfigurationException(SerializationInfo serializationInfo, StreamingContext streamingContext)
            : base(serializationInfo, streamingContext)
        {
        }

        /// <summary>
        /// Initializes a new instance of the DeploymentConfigurationException class.
        /// </summary>
        public DeploymentConfigurationException()
            : base()
        {
        }

        /// <summary>
        /// Initializes a new instance of the DeploymentConfigurationException class using a supplied exception message.
        /// </summary>
        /// <param name="message">The exception message.</param>
        public DeploymentConfigurationException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// Initializes a new instance of the DeploymentConfigurationException class using a supplied exception message
        /// and a previous exception instance.
        /// </summary>
        /// <param name="message">The exception message.</param>
        /// <param name="inner">The failure exception.</param>
        public DeploymentConfigurationException(string message, Exception inner)
            : base(message, inner)
        {
        }

        /// <summary>
        /// Constructor with specific error code provided.
        /// </summary>
        /// <param name="errorCode">Error code</param>
        public DeploymentConfigurationException(DeploymentConfigurationExceptionCode errorCode)
            : this()
        {
            // Chained to the parameterless constructor, so the base message is the default
            // exception message.
            this.ErrorCode = errorCode;
        }

        /// <summary>
        /// Constructor with error message and specific error code provided.
        /// </summary>
        /// <param name="message">Error message.</param>
        /// <param name="errorCode">Error code.</param>
        public DeploymentConfigurationException(string message, DeploymentConfigurationExceptionCode errorCode)
            : this(message)
        {
            this.ErrorCode = errorCode;
        }

        /// <summary>
        /// Constructor with error message, inner exception and specific error code provided.
        /// </summary>
        /// <param name="message">Error message.</param>
        /// <param name="inner">The failure exception.</param>
        /// <param name="errorCode">Error code.</param>
        public DeploymentConfigurationException(string message, DeploymentConfigurationExceptionCode errorCode, Exception inner)
            : this(message, inner)
        {
            this.ErrorCode = errorCode;
        }

        /// <summary>
        /// Gets the specific error code for given Exception
        /// </summary>
        public DeploymentConfigurationExceptionCode ErrorCode
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets a message that describes the current exception.
        /// </summary>
        public override string Message
        {
            get
            {
                // The error code is put in front of the message, for example "Error Code: X"
                // followed by a line break and then the base message.
                return string.Format(CultureInfo.InvariantCulture, "Error Code: {0}\r\n{1}", this.ErrorCode, base.Message);
            }
        }

        /// <summary>
        /// Set the SerializationInfo with information about the exception.
        /// </summary>
        /// <param name="info">
        /// The following table describes the parameters used in GetObjectData and 
        /// the GetBaseException and ToString methods, which all depend on the stack trace. 
        /// Stack trace information will be included.
        /// </param>
        /// <param name="context">The StreamingContext that contains contextual information about the source or destination.</param>
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            if (info == null)
            {
                throw new ArgumentNullException("info");
            }

            // The code is stored as an int under this key. The deserialization constructor does
            // not read it back, so ErrorCode is not restored after deserialization.
            info.AddValue("DeploymentConfigurationExceptionCode", (int)this.ErrorCode);
            base.GetObjectData(info, context);
        }
    }
}
