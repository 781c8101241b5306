namespace TwinCAT.Core
{

    /// <summary>
    /// Class TcFatalErrorException.
    /// </summary>
    /// <seealso cref="Exception" />
    [System.Serializable]
    public abstract class TcFatalErrorException : System.Exception
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="TcFatalErrorException"/> class.
        /// </summary>
        protected TcFatalErrorException()
            : base()
        {

        }
        /// <summary>
        /// Initializes a new instance of the <see cref="TcFatalErrorException"/> class.
        /// </summary>
        /// <param name="message">The message.</param>
        protected TcFatalErrorException(string message)
            : base(message)
        {

        }
        /// <summary>
        /// Initializes a new instance of the <see cref="TcFatalErrorException"/> class.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="innerException">The inner exception.</param>
        protected TcFatalErrorException(string message, System.Exception innerException)
            : base(message, innerException)
        {

        }
    }
    /// <summary>
    /// Class TcErrorException.
    /// </summary>
    /// <seealso cref="Exception" />
    [System.Serializable]
    public abstract class TcErrorException : System.Exception
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="TcErrorException"/> class.
        /// </summary>
        protected TcErrorException()
            : base()
        {

        }
        /// <summary>
        /// Initializes a new instance of the <see cref="TcErrorException"/> class.
        /// </summary>
        /// <param name="message">The message.</param>
        protected TcErrorException(string message)
            : base(message)
        {

        }
        /// <summary>
        /// Initializes a new instance of the <see cref="TcErrorException"/> class.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="innerException">The inner exception.</param>
        protected TcErrorException(string message, System.Exception innerException)
            : base(message, innerException)
        {

        }
    }

    /// <summary>
    /// Class TcWarningException.
    /// </summary>
    /// <seealso cref="Exception" />
    [System.Serializable]
    public abstract class TcWarningException : System.Exception
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="TcWarningException"/> class.
        /// </summary>
        protected TcWarningException()
            : base()
        {

        }
        /// <summary>
        /// Initializes a new instance of the <see cref="TcWarningException"/> class.
        /// </summary>
        /// <param name="message">The message.</param>
        protected TcWarningException(string message)
            : base(message)
        {

        }
        /// <summary>
        /// Initializes a new instance of the <see cref="TcWarningException"/> class.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="innerException">The inner exception.</param>
        protected TcWarningException(string message, System.Exception innerException)
            : base(message, innerException)
        {

        }
    }

    /// <summary>
    /// Fatal error.
    /// </summary>
    [System.Serializable]
    public class FatalErrorException : TcFatalErrorException
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="FatalErrorException"/> class.
        /// </summary>
        public FatalErrorException()
            : base()
        {

        }
        /// <summary>
        /// Initializes a new instance of the <see cref="FatalErrorException"/> class.
        /// </summary>
        /// <param name="message">The message that describes the error.</param>
        public FatalErrorException(string message)
            : base(message)
        {

        }
        /// <summary>
        /// Initializes a new instance of the <see cref="FatalErrorException"/> class.
        /// </summary>
        /// <param name="message">The message that describes the error.</param>
        /// <param name="innerException">The inner exception.</param>
        public FatalErrorException(string message, System.Exception innerException)
            : base(message, innerException)
        {

        }
    }

    /// <summary>
    /// Error message with its source.
    /// </summary>
    [System.Serializable]
    public class TcErrorMessage
    {
        /// <summary>
        /// The source of the message.
        /// </summary>
        public readonly string Source;

        /// <summary>
        /// The error message.
        /// </summary>
        public readonly string Message;

        /// <summary>
        /// Initializes a new instance of the <see cref="TcErrorMessage"/> class.
        /// </summary>
        /// <param name="source">The source.</param>
        /// <param name="message">The message.</param>
        public TcErrorMessage(string source, string message)
        {
            // Both values are stored as given, and null is allowed; ToString then shows empty text
            // in their place.
            this.Source = source;
            this.Message = message;
        }

        /// <summary>
        /// Returns a <see cref="System.String" /> that represents this instance.
        /// </summary>
        /// <returns>A <see cref="System.String" /> that represents this instance.</returns>
        public override string ToString()
        {
            // Uses the invariant culture, so the layout of the message does not depend on the
            // current culture. For example, ("Io", "Disk full") gives "Disk full (Source: Io)".
            return string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0} (Source: {1})", this.Message, this.Source);
        }
    }
}
