namespace TwinCAT.Core
{
    using System;
    using System.Globalization;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Text;

    /// <summary>
    /// Exception carrying an optional list of per-source error messages, which ToString appends
    /// after the main message.
    /// </summary>
    [Serializable]
    public class ErrorException : TcErrorException
    {
        /// <summary>
        /// Stays null when no non-empty list was passed in, and is filled lazily by ErrorMessages.
        /// </summary>
        ReadOnlyCollection<TcErrorMessage> _tcErrorMessages;

        /// <summary>
        /// Initializes a new instance of the <see cref = "ErrorException"></see> class.
        /// </summary>
        public ErrorException()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref = "ErrorException"></see> class.
        /// </summary>
        /// <param name="message">The message.</param>
        public ErrorException(string message) : base(message)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref = "ErrorException"></see> class.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="innerException">The inner exception.</param>
        public ErrorException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref = "ErrorException"></see> class.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="messages">A list of error messages</param>
        public ErrorException(string message, IList<TcErrorMessage> messages) : base(message)
        {
            // A null or empty list leaves the field null, so ToString adds nothing and
            // ErrorMessages returns an empty collection.
            if(messages != null && messages.Count>0)
            {
                // The read-only wrapper is a view over the caller's list, so later changes to that
                // list show through.
                this._tcErrorMessages = new ReadOnlyCollection<TcErrorMessage>(messages);
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref = "ErrorException"></see> class.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="innerException">The inner exception.</param>
        /// <param name="messages">A list of error messages</param>
        public ErrorException(string message, Exception innerException, IList<TcErrorMessage> messages)
            : base(message, innerException)
        {
            if (messages != null && messages.Count > 0)
            {
                this._tcErrorMessages = new ReadOnlyCollection<TcErrorMessage>(messages);
            }
        }

        /// <summary>
        /// Gets the error messages.
        /// </summary>
        /// <value>The error messages.</value>
        public ReadOnlyCollection<TcErrorMessage> ErrorMessages
        {
            get
            {
                // Creates an empty collection on first read, so callers never get null.
                if(this._tcErrorMessages == null)
                {
                    this._tcErrorMessages = new ReadOnlyCollection<TcErrorMessage>(new List<TcErrorMessage>());
                }
                return this._tcErrorMessages;
            }
        }

        public override string ToString()
        {
            // The message comes first with no line break after it, so the first entry follows it
            // on the same line.
            StringBuilder sb = new StringBuilder(this.Message);

            // Reads the field directly, so ToString does not force the lazy empty collection into
            // being.
            if (_tcErrorMessages != null && _tcErrorMessages.Count > 0)
            {
                foreach (TcErrorMessage msg in this.ErrorMessages)
                {
                    // Each entry becomes "source : message" on its own line, formatted with the
                    // current culture.
                    sb.AppendLine(string.Format(CultureInfo.CurrentCulture, "{0} : {1}", msg.Source, msg.Message));
                }
            }

            return sb.ToString();
        }
    }
}
