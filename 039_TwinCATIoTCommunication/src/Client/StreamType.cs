/*
 * Identifies the stream payload encoding, binary or JSON, with Unknown as the zero default.
 */
namespace TwinCAT.IoT.Communication.Client
{
    public enum StreamType
    {
        Unknown = 0,

        Bin = 1,
        Json = 2,
    }
}
