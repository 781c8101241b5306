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
    }
}
