namespace TwinCAT.Core
{
    using System;

    /// <summary>
    /// 	An exception representing a warning.
    /// </summary>
    [Serializable]
    public class WarningException : TcWarningException
    {
        /// <summary>
        /// Initializes a new instance of the <see cref = "WarningException"></see> class.
        /// </summary>
        public WarningException()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref = "WarningException"></see> class.
        /// </summary>
        /// <param name = "message">The message.</param>
        public WarningException(string message) : base(message)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref = "WarningException"></see> class.
        /// </summary>
        /// <param name = "message">The message.</param>
        /// <param name = "innerException">The inner exception.</param>
        public WarningException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
