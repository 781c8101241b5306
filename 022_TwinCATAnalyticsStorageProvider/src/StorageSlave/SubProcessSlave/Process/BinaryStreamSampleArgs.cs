/*
 * Wraps an array of TwinCAT IoT stream samples as event arguments.
 */
namespace TwinCAT.Analytics.StorageProvider.StorageSlave.SubProcessSlave.Process;

public class BinaryStreamSampleArgs(TwinCAT.IoT.Communication.Stream.TcIoTStreamSample[] samples) : System.EventArgs
{
    /// <summary>
    /// Holds the caller's array reference itself, not a copy, and accepts null.
    /// </summary>
    public TwinCAT.IoT.Communication.Stream.TcIoTStreamSample[] Samples { get; } = samples;
}
