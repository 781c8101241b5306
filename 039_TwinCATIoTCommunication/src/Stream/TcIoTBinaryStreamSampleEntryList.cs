/*
 * Holds a sample's entries with their shared buffer, timestamp and size. Write hands Data to each
 * entry in list order, so Data must be set first.
 */
namespace TwinCAT.IoT.Communication.Stream
{
    internal class TcIoTBinaryStreamSampleEntryList : List<ITcIoTBinaryStreamSampleEntry>, ITcIoTBinaryStreamSampleEntryList, ITcIoTWriteSample
    {
        public long Timestamp { get; set; }
        public int SampleDataSize { get; set; }
        public byte[] Data { get; set; } = null!;

        public bool Write(System.IO.Stream stream)
        {
            foreach (ITcIoTBinaryStreamSampleEntry entry in this)
            {
                entry.Write(stream, Data);
            }
            // Returns false after writing all entries.
            return false;
        }
    }
}
