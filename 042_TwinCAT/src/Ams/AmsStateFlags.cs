using System;

namespace TwinCAT.Ams
{
    /// <summary>
    /// The state flags of the AMS header.
    /// </summary>
    [Flags]
    public enum AmsStateFlags : ushort
    {
        None = 0x0000,
        /// <summary>The frame is a response.</summary>
        Response = 0x0001,
        /// <summary>No response is expected.</summary>
        NoReturn = 0x0002,
        /// <summary>The frame is an ADS command.</summary>
        AdsCommand = 0x0004,
        /// <summary>The frame is a system (service) command.</summary>
        SystemService = 0x0008,
        /// <summary>High priority command.</summary>
        HighPriority = 0x0010,
        /// <summary>Timestamp added.</summary>
        TimeStampAdded = 0x0020,
        /// <summary>Sent by UDP.</summary>
        Udp = 0x0040,
        /// <summary>Init command.</summary>
        InitCmd = 0x0080,
        /// <summary>Broadcast.</summary>
        Broadcast = 0x8000,
        /// <summary>Flags of an ADS request.</summary>
        MaskAdsRequest = AdsCommand,
        /// <summary>Flags of an ADS response.</summary>
        MaskAdsResponse = AdsCommand | Response,
    }
}
