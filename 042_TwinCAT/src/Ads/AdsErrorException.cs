using System;

namespace TwinCAT.Ads
{
    /// <summary>
    /// An ADS request ended with an <see cref="AdsErrorCode"/>.
    /// </summary>
    [Serializable]
    public class AdsErrorException : AdsException
    {
        public AdsErrorException(string message, AdsErrorCode errorCode) : base(message)
        {
            ErrorCode = errorCode;
        }

        public AdsErrorException(string message, AdsErrorCode errorCode, Exception innerException) : base(message, innerException)
        {
            ErrorCode = errorCode;
        }

        public AdsErrorCode ErrorCode { get; }

        /// <summary>
        /// Creates the exception of an error code, the code in its message.
        /// </summary>
        public static AdsErrorException Create(AdsErrorCode errorCode) => Create("ADS request failed!", errorCode);

        public static AdsErrorException Create(string message, AdsErrorCode errorCode) => new($"{message} (AdsErrorCode: {errorCode}, 0x{(int)errorCode:X})", errorCode);
    }
}
