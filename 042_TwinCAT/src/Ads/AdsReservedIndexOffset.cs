using System.Security.Cryptography.X509Certificates;

namespace TwinCAT.Ads
{
    /// <summary>
    /// Represents the reserved Index offsets of the 0x1XXX index group
    /// </summary>
    public enum AdsReservedIndexOffset
    {
        /// <summary>
        /// Ads state start at 0x1000:0000
        /// </summary>
        DeviceDataAdsState = 0x0000,

        /// <summary>
        /// Device specific device state from 0x1000:0002 
        /// </summary>
        DeviceDataDeviceState = 0x0002,

        /// <summary>
        /// Optional Config ID from 0x1000:0004
        /// </summary>
        DeviceDataConfigID = 0x0004,

        /// <summary>
        /// Optional Version available flag at 0x1000:0005
        /// </summary>
        DeviceDataAdsVersionCheck = 0x0005,
    }
}
