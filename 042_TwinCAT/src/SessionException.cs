namespace TwinCAT
{
    using System;

    /// <summary>
    /// Exception of a session (an <see cref="ISession"/>).
    /// </summary>
    [Serializable]
    public class SessionException : AdsException
    {
        public SessionException(string message) : base(message)
        {
        }

        public SessionException(string message, ISession? session) : base(message)
        {
            Session = session;
        }

        /// <summary>
        /// The session the exception concerns, if known.
        /// </summary>
        public ISession? Session { get; }
    }
}
