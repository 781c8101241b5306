/*
 * Serializes one sample as a single block: a short zero header, then the whole byte array. The
 * timestamp travels alongside the data, Count is fixed at 1, and SampleDataSize is the array
 * length.
 */
namespace TwinCAT.IoT.Communication.Stream
{
    internal class TcIoTBinaryStreamIndexSampleEntryList : ITcIoTBinaryStreamSampleEntryList, ITcIoTWriteSample
    {
        private static readonly byte[] ZERO_BYTES = BitConverter.GetBytes((short)0);
        private readonly byte[] _Data;
        public TcIoTBinaryStreamIndexSampleEntryList(byte[] data, long timestamp)
        {
            _Data = data;
            Timestamp = timestamp;
        }

        public int Count => 1;

        public long Timestamp { get; }

        public int SampleDataSize => _Data.Length;

        public bool Write(System.IO.Stream stream)
        {
            //-2 header entries: only index and no size -> data is uncompressed
            stream.Write(ZERO_BYTES, 0, sizeof(short));

            //write complete array
            stream.Write(_Data, 0, _Data.Length);
            // Always reports true after writing, while the entry-list variant returns false.
            return true;
        }
    }
}
