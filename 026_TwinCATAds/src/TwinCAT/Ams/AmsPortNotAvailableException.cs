/*
 * Raised when a port cannot be connected at the router. It carries the port name, the requested
 * port number and the ADS error code as properties, and passes the AmsServerErrorCode on to
 * AmsServerException.
 */
using System;
using TwinCAT.Ads;

namespace TwinCAT.Ams
{
    /// <summary>
    /// The AMS port could not be connected (registered) at the router.
    /// </summary>
    [Serializable]
    public class AmsPortNotAvailableException : AmsServerException
    {
        /// <summary>
        /// The message shows "dynamic" instead of the number when isDynamicPort is set. The channel
        /// appears only in the message, not as a property.
        /// </summary>
        public AmsPortNotAvailableException(string channel, string portName, bool isDynamicPort, ushort port, AdsErrorCode adsErrorCode, AmsServerErrorCode errorCode)
            : base($"Cannot connect port '{portName}' ({(isDynamicPort ? "dynamic" : port.ToString())}) on channel '{channel}' (AdsErrorCode: {adsErrorCode})!", errorCode)
        {
            PortName = portName;
            Port = port;
            AdsErrorCode = adsErrorCode;
        }

        public string PortName { get; }

        public ushort Port { get; }

        public AdsErrorCode AdsErrorCode { get; }
    }
}
