namespace TwinCAT
{
    using System;

    /// <summary>
    /// Exception for TwinCAT ADS specific communication errors
    /// </summary>

    [Serializable]
    public class AdsException : Exception
    {
        /// <summary>
        /// Creates a new <see cref="AdsException"/> instance.
        /// </summary>
        public AdsException()
        { }

        /// <summary>
        /// Creates a new <see cref="AdsException"/> instance.
        /// </summary>
        /// <param name="message">Exception message</param>
        public AdsException(string message) : base(message)
        { }

        /// <summary>
        /// Creates a new <see cref="AdsException"/> instance.
        /// </summary>
        /// <param name="message">Exception message</param>
        /// <param name="innerException">The inner Exception</param>
        public AdsException(string message, Exception innerException) : base(message, innerException)
        { }
    }
}
