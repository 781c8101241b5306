/*
 * Signals an unsupported ADS data type as an AdsException, offering a resource default message, a
 * custom message, or a message with inner cause.
 */
using System;

using TwinCAT.Ads;
using TwinCAT.Ads.Resources;

namespace TwinCAT
{
    [Serializable()]
    public class AdsDatatypeNotSupportedException : AdsException
    {
        /// <summary>
        /// Falls back to the localized resource text when the caller gives no message.
        /// </summary>
        public AdsDatatypeNotSupportedException() : base(Resource.AdsDataTypeNotSupported_Message)
        {
        }

        public AdsDatatypeNotSupportedException(string message) : base(message)
        {
        }

        /// <summary>
        /// Keeps the causing exception for callers inspecting InnerException.
        /// </summary>
        public AdsDatatypeNotSupportedException(string message, System.Exception innerException) : base(message, innerException)
        {

        }
    }

}
