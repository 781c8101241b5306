namespace TwinCAT.IoT.Communication.AzureBlob
{
    using System;
    using System.IO;
    using System.Threading;
    using System.Threading.Tasks;
    using Azure.Storage.Blobs.Models;
    using Azure.Storage.Blobs.Specialized;
    using global::TwinCAT.IoT.Communication.Stream;

    /// <summary>
    /// Helper class to write historical data to storages.
    /// </summary>
    public class TcIoTAzureBlobDataWriter : IDisposable
    {
        private bool ownWriter = false;
        private ITcIotBinaryStreamWriter streamWriter = null;
        private Stream dataBlobStream = null;
        private readonly object objFlushSamplesLock = new object();

        /// <summary>
        /// Instance a data writer to write historical samples to storages.
        /// </summary>
        /// <param name="dataBlob">Target storage</param>
        /// <param name="header">Analytical header of the stream (<see cref="TcIoTBinaryStreamHeader"/>)</param>
        public TcIoTAzureBlobDataWriter(AppendBlobClient dataBlob, TcIoTBinaryStreamHeader header) :
            this(dataBlob, header, 0, 0)
        {
        }

        /// <summary>
        /// Instance a data witer to write historical samples to storages.
        /// </summary>
        /// <param name="dataBlob">Target storage</param>
        /// <param name="header">Analytical header of the stream (<see cref="TcIoTBinaryStreamHeader"/>)</param>
        /// <param name="compressionCompareWidth">Compression compareof a compression writer as described in <see cref="TcIotDeltaCompressionStreamWriter"/></param>
        /// <param name="uncompressedShift">Number of bytes a sample is at the beginning uncompressed</param>
        public TcIoTAzureBlobDataWriter(AppendBlobClient dataBlob, TcIoTBinaryStreamHeader header, int compressionCompareWidth, int uncompressedShift) :
            this(dataBlob, header, BinaryStreamWriterFactory.CreateBinaryStreamWriter(header.CompressionMethod, compressionCompareWidth, uncompressedShift))
        {
            // Only a writer built by the factory is owned and disposed here. A writer passed in by
            // the caller stays the caller's to dispose.
            this.ownWriter = true;
        }

        /// <summary>
        /// Instance a data witer to write historical samples to storages.
        /// </summary>
        /// <param name="dataBlob">Target storage</param>
        /// <param name="header">Analytical header of the stream (<see cref="TcIoTBinaryStreamHeader"/>)</param>
        /// <param name="writer">Stream writer</param>
        public TcIoTAzureBlobDataWriter(AppendBlobClient dataBlob, TcIoTBinaryStreamHeader header, ITcIotBinaryStreamWriter writer)
        {
            this.streamWriter = writer;
            // Headers of version 1.1 are rejected before any state is set.
            if (header.IsVersion(1, 1)) throw new NotSupportedException();

            this.DataBlobClient = dataBlob;
            dataBlobStream = new MemoryStream();
            // The header is the first content of the buffer, so the first block appended to the
            // blob starts with it. HeadSize bounds how many of the raw bytes are written.
            dataBlobStream.Write(header.GetRawBytes(), 0, header.HeadSize);
            dataBlobStream.Flush();
            this.Header = header;

        }

        private int FlushedSamples
        {
            get;
            set;
        }

        /// <summary>
        /// Get sample count ever written
        /// </summary>
        public int SampleCount => FlushedSamples + streamWriter?.SampleCount ?? 0;

        /// <summary>
        /// Get compressed entry count per sample
        /// </summary>
        public int CompressedAvgEntryCount => this.streamWriter?.AvgEntryCountPerSample ?? 0;
        /// <summary>
        /// Cuurent stream position
        /// </summary>
        public long StreamPosition => this.dataBlobStream?.Position ?? 0;

        /// <summary>
        /// Target destination info
        /// </summary>
        public AppendBlobClient DataBlobClient { get; }

        /// <summary>
        /// Stream header infos (<see cref="TcIoTBinaryStreamHeader"/>)
        /// </summary>
        private TcIoTBinaryStreamHeader Header { get; }

        /// <summary>
        /// Timestamp of the first sample
        /// </summary>
        public long FirstSampleTime => streamWriter?.FirstTimestamp ?? 0;

        /// <summary>
        /// Timestamp of teh last sample
        /// </summary>
        public long LastSampleTime => streamWriter?.LastTimestamp ?? 0;

        /// <summary>
        /// Writes a single sample to the binary stream <see cref="TcIoTStreamSample"/>
        /// </summary>
        /// <param name="sample">Sample with time and data to write</param>
        public void Write(TcIoTStreamSample sample)
        {
            streamWriter.Write(sample);
            AutoFlush();
        }

        /// <summary>
        /// Write a single sample to the binary stream
        /// </summary>
        /// <param name="timestamp">Timestamp of the sample</param>
        /// <param name="sampleData">Raw sample data</param>
        public void Write(long timestamp, byte[] sampleData)
        {
            streamWriter.Write(timestamp, sampleData);
            AutoFlush();
        }


        /// <summary>
        /// Write a single sample to the binary stream
        /// </summary>
        /// <param name="rawSampleBytes">Bytes of a complete sample (timestamp + data) as produced by <see cref="TcIoTStreamSample.GetBytes"/></param>
        public void Write(byte[] rawSampleBytes)
        {
            streamWriter.Write(rawSampleBytes);
            AutoFlush();
        }

        /// <summary>
        /// Auto flush from time to time
        /// </summary>
        private void AutoFlush()
        {
            // Pending samples move into the memory buffer once 100 are held. Nothing is uploaded
            // here; only Flush or FlushAsync append to the blob.
            if (streamWriter.SampleCount >= 100) this.FlushSamples();
        }

        /// <summary>
        /// Writes the complete binary stream to the storage
        /// </summary>
        /// <param name="data"><see cref="TcIoTBinaryStream"/> to write</param>
        /// <param name="token">Cancellation token</param>
        public void Write(TcIoTBinaryStream data, CancellationToken token)
        {
            foreach (var s in data.GetBinaryStreamSamples())
            {
                // Cancellation is checked between samples. Samples already written stay buffered
                // and are not rolled back.
                token.ThrowIfCancellationRequested();
                this.Write(s);
            }
        }

        /// <summary>
        /// Wrties the complete binary stream to the storage
        /// </summary>
        /// <param name="binStream"><see cref="TcIoTBinaryStream"/> to write</param>
        public void Write(TcIoTBinaryStream binStream)
        {
            this.Write(binStream, CancellationToken.None);
        }

        /// <summary>
        /// Writes a single sample to the binary stream <see cref="TcIoTStreamSample"/>
        /// </summary>
        /// <param name="sample">Sample with time and data to write</param>
        public async Task WriteAsync(TcIoTStreamSample sample)
        {
            await Task.Run(() => this.Write(sample));
            return;
        }

        /// <summary>
        /// Write a single sample to the binary stream
        /// </summary>
        /// <param name="rawSampleBytes">Bytes of a complete sample (timestamp + data) as produced by <see cref="TcIoTStreamSample.GetBytes"/></param>
        public async Task WriteAsync(byte[] rawSampleBytes)
        {
            await Task.Run(() => this.Write(rawSampleBytes));
            return;
        }

        /// <summary>
        /// Writes the complete binary stream to the storage
        /// </summary>
        /// <param name="binStream"><see cref="TcIoTBinaryStream"/> to write</param>
        public async Task WriteAsync(TcIoTBinaryStream binStream)
        {
            await Task.Run(() => this.Write(binStream));
            return;
        }


        /// <summary>
        /// Flush buffered samples to the internal memory buffer
        /// </summary>
        public void FlushSamples()
        {
            // The lock lets the Task.Run-based WriteAsync calls and an explicit flush serialize
            // the move of samples into the buffer. The Write calls themselves are not locked.
            lock (this.objFlushSamplesLock)
            {
                if (streamWriter != null)
                {
                    // Only the first flush writes the first sample's timestamp, and only when the
                    // header flag asks for it. It goes straight after the header bytes, ahead of
                    // any sample data. FlushedSamples is still zero here because it is only raised
                    // after this check.
                    if (FlushedSamples == 0 && this.Header.HasFlag(AnalyticsHeaderFlags.HeadTimeStamp) && streamWriter.SampleCount > 0)
                    {
                        // write timestamp of first sample
                        dataBlobStream.Write(BitConverter.GetBytes(streamWriter.FirstTimestamp), 0, 8);

                    }
                    // The count is taken before the writer is flushed. FlushedSamples plus the
                    // writer's pending count then gives the total in SampleCount.
                    FlushedSamples += streamWriter.SampleCount;
                    if (streamWriter.SampleCount > 0)
                    {
                        // The stream writer is given the header so it can encode the samples to
                        // match the header's settings.
                        streamWriter.Flush(dataBlobStream, Header);
                    }
                }
            }
        }
        /// <summary>
        /// Flush all data from memory to the storage
        /// </summary>
        public void Flush()
        {
            FlushSamples();
            dataBlobStream.Flush();
            // The stream is rewound so AppendBlock reads from offset 0. The whole buffer is
            // appended, so the header and every sample flushed since the last reset go out as one
            // block. Calling this again without ResetDataBlobStream appends the same bytes again.
            dataBlobStream.Seek(0, SeekOrigin.Begin);
            DataBlobClient.AppendBlock(dataBlobStream);

        }
        /// <summary>
        /// Flush all data from memory to the storage
        /// </summary>
        /// <returns></returns>
        public Task FlushAsync()
        {
            FlushSamples();
            dataBlobStream.Flush();
            dataBlobStream.Seek(0, SeekOrigin.Begin);
            // The returned task still reads from dataBlobStream. The stream must not be written,
            // reset or disposed until the task completes.
            return DataBlobClient.AppendBlockAsync(dataBlobStream);

        }


        /// <summary>
        /// Resets the internal memory stream
        /// </summary>
        public void ResetDataBlobStream()
        {
            if (dataBlobStream != null)
            {
                dataBlobStream.Close();
                dataBlobStream.Dispose();
                // The new stream holds no header. Only the first block appended after construction
                // carries the header bytes.
                dataBlobStream = new MemoryStream();
            }
        }

        /// <summary>
        /// Disposes all internal used api and object
        /// </summary>
        /// <param name="disposing"><see langword="true"/> If dispose is called from the client</param>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    // A writer passed in from outside is only dropped, not disposed.
                    if (this.ownWriter && streamWriter != null) this.streamWriter.Dispose();
                    this.streamWriter = null;
                    // A failure while closing the buffer is swallowed. Buffered data that was
                    // never flushed is lost without an error.
                    try
                    {
                        // if there are non flushed
                        // data
                        dataBlobStream.Close();
                        dataBlobStream.Dispose();

                    }
                    catch
                    {
                        // stream influences
                    }
                    this.dataBlobStream = null;
                }

                this.disposedValue = true;
            }
        }

        private bool disposedValue;

        /// <summary>
        /// Disposes all internal used api and object
        /// </summary>
        public void Dispose()
        {
            // Ändern Sie diesen Code nicht. Fügen Sie Bereinigungscode in der Methode "Dispose(bool disposing)" ein.
            Dispose(disposing: true);
        }

        internal static string CreateDataFileName(string recordName = null, long startTimestamp = 0, bool isDcTime = false)
        {
            // A zero or negative timestamp falls back to the current UTC time.
            if (startTimestamp > 0)
            {
                // A DC timestamp is converted to file time first, because DateTime.FromFileTimeUtc
                // expects file time.
                if (isDcTime) startTimestamp = global::TwinCAT.IoT.Communication.Helper.TimeHelper.DcTimeToFileTime(startTimestamp);
                return CreateDataFileName(DateTime.FromFileTimeUtc(startTimestamp), recordName);
            }
            return CreateDataFileName(DateTime.UtcNow, recordName);
        }
        internal static string CreateDataFileName(DateTime utcDateTime, string recordName = null)
        {
            // The name holds the time down to milliseconds with hyphens instead of colons, e.g.
            // 2024-03-05 14:07:09.123 UTC gives "Analytics-2024-03-05T14-07-09-123.tay". A record
            // name is added after '#'.
            if (string.IsNullOrEmpty(recordName)) return $"Analytics-{utcDateTime:yyyy-MM-ddTHH-mm-ss-fff}.tay";
            return $"Analytics-{utcDateTime:yyyy-MM-ddTHH-mm-ss-fff}#{recordName}.tay";
        }
    }
}
