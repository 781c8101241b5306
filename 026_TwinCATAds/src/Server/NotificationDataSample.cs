/*
 * Holds one notification sample, a handle plus a block of data, and converts it to and from its
 * wire form: a little-endian 32-bit handle, a little-endian 32-bit data length, then the data
 * bytes. NotificationSamplesMarshaller calls Unmarshal and Marshal once for each sample of a
 * stamp.
 */
using System;
using System.Buffers.Binary;

namespace TwinCAT.Ads.Server
{
    /// <summary>
    /// Notification Data Sample
    /// </summary>
    public sealed class NotificationDataSample
    {
        uint _notificationHandle;
        ReadOnlyMemory<byte> _sampleData;

        /// <summary>
        /// Notification Data Sample
        /// </summary>
        /// <param name="handle"></param>
        /// <param name="data"></param>
        public NotificationDataSample(uint handle, ReadOnlyMemory<byte> data)
        {
            _notificationHandle = handle;
            _sampleData = data;
        }

        #region marshalling

        internal static int Unmarshal(ReadOnlyMemory<byte> data, out NotificationDataSample sample)
        {
            int offset = 0;
            var handle = BinaryPrimitives.ReadUInt32LittleEndian(data.Span.Slice(offset, 4));
            offset += 4;
            var datSize = (int)BinaryPrimitives.ReadUInt32LittleEndian(data.Span.Slice(offset, 4));
            offset += 4;

            // The sample data is a slice of the input memory, so it shares the caller's buffer; a
            // size larger than what remains, or above int.MaxValue and so negative after the cast,
            // makes Slice throw ArgumentOutOfRangeException.
            var sampleData = data.Slice(offset, datSize);

            sample = new NotificationDataSample(handle, sampleData);

            offset += datSize;
            // Returns the bytes consumed: for a sample with 4 data bytes, 4 + 4 + 4 = 12.
            return offset;
        }

        /// <summary>
        /// 8 header bytes for handle and length, plus the data.
        /// </summary>
        internal int MarshalSize => 8 + _sampleData.Length;

        /// <summary>
        /// data must hold at least MarshalSize bytes, otherwise the writes throw; the returned
        /// count equals MarshalSize.
        /// </summary>
        internal int Marshal(Span<byte> data)
        {
            int offset = 0;
            BinaryPrimitives.WriteUInt32LittleEndian(data.Slice(offset), _notificationHandle);
            offset += 4;

            BinaryPrimitives.WriteUInt32LittleEndian(data.Slice(offset), (uint)_sampleData.Length);
            offset += 4;
            _sampleData.Span.CopyTo( data.Slice(offset) );
            offset += _sampleData.Length;
            return offset;
        }

        #endregion marshalling

        #region Properties

        /// <summary>
        /// Notification Handle
        /// </summary>
        public uint NotificationHandle => _notificationHandle;

        /// <summary>
        /// Notification Sample Size
        /// </summary>
        public int SampleSize => _sampleData.Length;

        /// <summary>
        /// Pointer to Notification Sample data
        /// </summary>
        public ReadOnlyMemory<byte> SampleData => _sampleData;

        #endregion Properties
    }
}
