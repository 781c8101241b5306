using System;
using System.Buffers.Binary;

namespace TwinCAT.Ams
{
	/// <summary>
	/// Header for changing a device's run state: 8 bytes, the ADS state and device state as
	/// little-endian ushorts at offsets 0 and 2, then the byte count as a uint at offset 4.
	/// </summary>
	[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
    public class AdsWriteControlRequestHeader : ITcAdsHeader, IAdsHeaderDump
	{
        /// <summary>
        /// New ADS status of the ADS server.
        /// </summary>
        private TwinCAT.Ads.AdsState _adsState;
        
        /// <summary>
        /// New device status of the ADS server.
        /// </summary>
        private ushort _deviceState;
        
        /// <summary>
        /// Count of bytes to be written
        /// </summary>
        private uint _cbLength;

        /// <summary>
        /// Initializes a new instance of the AdsWriteControlRequestHeader class
        /// </summary>
        /// <param name="state">New ADS status of the ADS server.</param>
        /// <param name="deviceState">New device status of the ADS server.</param>
        /// <param name="length">Count of bytes to be written</param>
        public AdsWriteControlRequestHeader(TwinCAT.Ads.AdsState state, ushort deviceState, uint length)
        {
            _adsState = state;
            _deviceState = deviceState;
            _cbLength = length;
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
            // The state is cast to ushort so that it takes two bytes. In the default unchecked
            // context, an enum value above 65535 keeps only its low 16 bits.
            BinaryPrimitives.WriteUInt16LittleEndian(destination.Slice(0, 2), (ushort)_adsState);
            BinaryPrimitives.WriteUInt16LittleEndian(destination.Slice(2, 2), _deviceState);
            // A destination under 8 bytes makes Slice throw ArgumentOutOfRangeException, possibly
            // after both state fields were written.
            BinaryPrimitives.WriteUInt32LittleEndian(destination.Slice(4, 4), _cbLength);

            return this.MarshalSize;
        }

        /// <summary>
        /// Total count of bytes required for serialization of this structure.
        /// </summary>
        public int MarshalSize => 8;

        /// <summary cref="IAdsHeaderDump.Dump" />
        string IAdsHeaderDump.Dump()
        {
            // The state prints by its enum name and the device state in decimal. Only the length
            // is hex, so DeviceState:16 and Len:10 both mean sixteen.
            return $"WriteControlReqHeader(AdsState:{_adsState},DeviceState:{_deviceState},Len:{_cbLength:x})";
        }
    }
}
