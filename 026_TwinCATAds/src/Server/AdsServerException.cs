using System;
using TwinCAT.Ams;

namespace TwinCAT.Ads.Server
{
    /// <summary>
    /// AdsServerException
    /// </summary>
    [Serializable]
    public class AdsServerException : Exception
    {

        /// <summary>
        /// Only the three-argument constructor sets a code other than None. The message-only and
        /// message-plus-inner constructors, and every derived exception here, start with None.
        /// </summary>
        AmsServerErrorCode errorCode;

        #region constructors
        /// <summary>
        /// Initializes a new instance of the <see cref="AdsServerException"/> class.
        /// </summary>
        /// <param name="message">Error message.</param>
        internal AdsServerException(string message)
            : base(message)
        {
            // A plain message carries no server error code.
            errorCode = AmsServerErrorCode.None;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="AdsServerException"/> class.
        /// </summary>
        /// <param name="message">Error message.</param>
        /// <param name="inner">An inner exception object.</param>
        internal AdsServerException(string message, Exception inner)
            : this(message, AmsServerErrorCode.None, inner)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="AdsServerException"/> class.
        /// </summary>
        /// <param name="message">Error message.</param>
        /// <param name="errorCode">AdsServer error code.</param>
        /// <param name="inner">An inner exception object.</param>
        internal AdsServerException(string message, AmsServerErrorCode errorCode, Exception inner)
            : base(message, inner)
        {
            this.errorCode = errorCode;
        }
        #endregion constructors

        /// <summary>
        /// Gets or sets the ADS Error Code which was returned by the TwinCAT AdsServer.
        /// </summary>
        public AmsServerErrorCode ErrorCode
        { 
            get
            {
                return errorCode;
            }
            // The setter is public, so the code can still be changed after the exception is
            // created.
            set
            {
                errorCode = value;
            }
        }
    }

    /// <summary>
    /// Exception to identify that there is no subscription for the AmsLoopbackClient
    /// </summary>
    public class LoopbackNotRegisteredException : AdsServerException
    {
        /// <summary>
        /// Creates an instance if this exception
        /// </summary>
        public LoopbackNotRegisteredException() : base("Loopback client not registered!")
        {

        }

        /// <summary>
        /// Creates an instance if this exception
        /// </summary>
        /// <param name="message"></param>
        /// <param name="inner"></param>
        public LoopbackNotRegisteredException(string message, Exception inner) : base(message, AmsServerErrorCode.None, inner)
        {

        }

    }

    /// <summary>
    /// Exception to identify that the AmsLoopbackClient is not connected
    /// </summary>
    public class LoopbackNotConnectedException : AdsServerException
    {
        /// <summary>
        /// Creates an instance if this exception
        /// </summary>
        public LoopbackNotConnectedException() : base("Loopback client is not connected!")
        {

        }

        /// <summary>
        /// Creates an instance if this exception
        /// </summary>
        /// <param name="message"></param>
        /// <param name="inner"></param>
        public LoopbackNotConnectedException(string message, Exception inner) : base(message, AmsServerErrorCode.None, inner)
        {

        }

    }


    /// <summary>
    /// Exception to identify that the AdsServer is not connected
    /// </summary>
    public class ServerNotConnectedException : AdsServerException
    {
        /// <summary>
        /// Creates an instance if this exception
        /// </summary>
        public ServerNotConnectedException() : base("Server not connected!")
        {

        }
    }
}
