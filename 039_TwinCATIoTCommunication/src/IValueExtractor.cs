/*
 * Reads values out of raw sample bytes and writes a value into a buffer; the generic variant adds
 * typed single and array results.
 */
using TwinCAT.IoT.Communication.Stream;

namespace TwinCAT.IoT.Communication
{
    public interface IValueExtractor
    {
        object Extract(byte[] rawSample);
        object ReadValue(TcIoTBinaryStreamSample sample);
        void Write(object value, byte[] buffer);
        byte[] ExtractBytes(byte[] rawSample);
    }

    public interface IValueExtractor<T> : IValueExtractor
    {
        T ExtractTyped(byte[] rawSample);
        T[] ExtractTypedArray(byte[] rawSample);
    }
}
