namespace TwinCAT.IoT.Communication.Stream
{
    /// <summary>
    /// The compression methods of a stream under the names TcIoTJsonStream uses: the delta
    /// compression of samples after the first is the header's run-length method.
    /// </summary>
    public static class TcIoTStreamCompressionMethod
    {
        public const TcIoTBinaryStreamHeader.AnalyticsCompressionMethod DeltaCompression =
            TcIoTBinaryStreamHeader.AnalyticsCompressionMethod.Analytics_Compression_RL;
    }
}
