using System;
using System.Buffers.Binary;
using TwinCAT.Ads;

namespace TwinCAT.Ams
{
	/// <summary>
	/// Header for registering a change notification: index group and offset as little-endian uints,
	/// then a block with the length and notification settings, 24 bytes in total.
	/// </summary>
	[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
    public class AdsAddDeviceNotificationRequestHeader : ITcAdsHeader, IAdsHeaderDump
	{
        /// <summary>
        /// The index group number
        /// </summary>
        private uint _indexGroup;
        
        /// <summary>
        /// The index offset
        /// </summary>
        private uint _indexOffset;
        
        /// <summary>
        /// Length of required buffer
        /// </summary>
        private int _cbLength;
        
        /// <summary>
        /// Notification settings
        /// </summary>
        private NotificationSettings _settings;

        /// <summary>
        /// Initializes a new instance of the AdsAddDeviceNotificationRequestHeader class
        /// </summary>
        /// <param name="indexGroup">The index group number</param>
        /// <param name="indexOffset">The index offset</param>
        /// <param name="cbLength">Required length of buffer</param>
        /// <param name="settings">Notification settings</param>
        public AdsAddDeviceNotificationRequestHeader(uint indexGroup, uint indexOffset, int cbLength, NotificationSettings settings)
        {
            _indexGroup = indexGroup;
            _indexOffset = indexOffset;
            // Kept as int, unlike the uint lengths of the other headers, and handed to the
            // settings marshaller rather than written here.
            _cbLength = cbLength;
            _settings = settings;
        }

        /// <summary>
        /// Serializes data
        /// </summary>
        /// <param name="destination">Destination byte buffer</param>
        /// <exception cref="ArgumentNullException"/>
        /// <exception cref="ArgumentOutOfRangeException"/>
        /// <exception cref="ArgumentException"/>
        /// <returns>The count of bytes serialized.</returns>
        public int Marshal(Span<byte> destination)
        {
            BinaryPrimitives.WriteUInt32LittleEndian(destination.Slice(0, 4), _indexGroup);
            BinaryPrimitives.WriteUInt32LittleEndian(destination.Slice(4, 4), _indexOffset);
            // The settings marshaller writes the length and settings from offset 8, in a span
            // sized by MarshalSize(false). MarshalSize below must stay 8 plus that size.
            NotificationSettingsMarshaller.Marshal(_settings, _cbLength, destination.Slice(8, NotificationSettingsMarshaller.MarshalSize(false)), false);
            return this.MarshalSize;
        }

        /// <summary>
        /// Total count of bytes required for serialization of this structure.
        /// </summary>
        public int MarshalSize => 24;

        /// <summary cref="IAdsHeaderDump.Dump" />
        string IAdsHeaderDump.Dump()
        {
            // The length is an int formatted as hex, so a negative value shows in two's
            // complement: -1 prints as Len:ffffffff.
            return $"AddDeviceNotReqHeader(IG:{_indexGroup:x},IO:{_indexOffset:x},Len:{_cbLength:x},Trans:{_settings.NotificationMode},Delay:{_settings.MaxDelay},Cycle:{_settings.CycleTime})";
        }
    }
}
