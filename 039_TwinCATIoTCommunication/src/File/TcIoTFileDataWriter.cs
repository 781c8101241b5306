using System;
using System.Threading;
using System.Threading.Tasks;
using TwinCAT.IoT.Communication.DataBase;
using TwinCAT.IoT.Communication.Helper;
using TwinCAT.IoT.Communication.Stream;

namespace TwinCAT.IoT.Communication.File
{
    /// <summary>
    /// Writes a binary recording: header, then sample data that the stream writer buffers (and may
    /// compress) and emits every 100 samples, plus an index of flushed positions.
    /// </summary>
    public class TcIoTFileDataWriter : IDisposable
    {

        private bool ownWriter;

        private ITcIotBinaryStreamWriter streamWriter;
        private System.IO.FileStream dataFileStream;
        private long flushedDataSize;

        public TcIoTFileDataWriter(string file, TcIoTBinaryStreamHeader header)
            : this(file, header, 0, 0)
        {
        }
        public TcIoTFileDataWriter(string file, TcIoTBinaryStreamHeader header,
                                   int compressionCompareWidth, int uncompressedShift)
            : this(file, header,
                     BinaryStreamWriterFactory.CreateBinaryStreamWriter(header.CompressionMethod,
                                                                         compressionCompareWidth, uncompressedShift))
        {
            // Only the writer made by the factory is owned; a writer passed in through the other
            // constructor is left for the caller to dispose.
            ownWriter = true;
        }
        public TcIoTFileDataWriter(string file, TcIoTBinaryStreamHeader header, ITcIotBinaryStreamWriter writer)
        {
            this.streamWriter = writer;
            this.FilePath = file;
            this.dataFileStream = System.IO.File.Open(file, System.IO.FileMode.Create, System.IO.FileAccess.ReadWrite, System.IO.FileShare.Read);
            // The header is written first as a placeholder; Flush rewrites it in place with the
            // sample count and times for version 1.1 and later.
            this.dataFileStream.Write(header.GetRawBytes(), 0, header.HeadSize);

            // Cache Values
            this.Header = header;
        }

        private int FlushedSamples { get; set; }

        public int SampleCount => (this.FlushedSamples + this.streamWriter?.SampleCount).GetValueOrDefault();

        public int CompressedAvgEntryCount => this.streamWriter?.AvgEntryCountPerSample ?? 0;

        public string FilePath { get; }


        public long StreamPosition => this.dataFileStream?.Position ?? 0;


        public long FileSize
        {
            get
            {
                //The compressed file has two caches. One is the stream and other is the fileWriter. Use of all caches to determine the size of the file
                long fileSize = this.StreamPosition + (this.streamWriter?.TotalDataSize ?? 0) - this.flushedDataSize;

                if (Header.TimestampAsSampleHeader())
                {
                    // Each buffered sample will also get an 8-byte timestamp header when flushed.
                    fileSize += 8L * (this.streamWriter?.SampleCount ?? 0);
                }

                // The 8-byte file start timestamp is only written on the first flush that has
                // samples, so it is counted here until then.
                if (this.FlushedSamples == 0 && this.Header.HasFlag(AnalyticsHeaderFlags.HeadTimeStamp))
                {
                    if ((streamWriter?.SampleCount ?? 0) > 0)
                    {
                        fileSize += 8L;
                    }
                }
                return fileSize;
            }
        }

        private TcIoTBinaryStreamHeader Header { get; }

        public long FirstSampleTime => this.streamWriter?.FirstTimestamp ?? 0;
        public long LastSampleTime => this.streamWriter?.LastTimestamp ?? 0;

        public void Write(TcIoTStreamSample sample)
        {
            this.streamWriter.Write(sample);
            this.AutoFlush();
        }
        public void Write(long timestamp, byte[] sampleData)
        {
            this.streamWriter.Write(timestamp, sampleData);
            this.AutoFlush();
        }

        public void Write(byte[] rawSampleBytes)
        {
            this.streamWriter.Write(rawSampleBytes);
            this.AutoFlush();
        }

        private void AutoFlush()
        {
            // The stream writer's count resets on its own flush, so a flush happens every 100
            // samples.
            if (this.streamWriter.SampleCount >= 100)
            {
                this.FlushSamples();
            }
        }

        public void Write(TcIoTBinaryStream data, CancellationToken token)
        {
            foreach (var sample in data.GetBinaryStreamSamples())
            {
                // Cancellation is checked between samples, so samples written before the cancel
                // stay in the writer's buffer.
                token.ThrowIfCancellationRequested();
                this.Write(sample);
            }
        }

        public void Write(TcIoTBinaryStream binStream) => this.Write(binStream, CancellationToken.None);


        /// <summary>
        /// Async method to write a recording sample to the recording file.
        /// </summary>
        /// <param name="sample">Sample set to write</param>
        /// <returns>Task for async.</returns>
        public async Task WriteAsync(TcIoTStreamSample sample)
        {
            await Task.Run(() => this.Write(sample)).ConfigureAwait(false);
            return;
        }

        /// <summary>
        /// Async method to write a recording sample to the recording file.
        /// </summary>
        /// <param name="rawSampleBytes">Sample RAW set to write</param>
        /// <returns>Task for async.</returns>
        public async Task WriteAsync(byte[] rawSampleBytes)
        {
            await Task.Run(() => this.Write(rawSampleBytes)).ConfigureAwait(false);
            return;
        }

        /// <summary>
        /// Async method to write a recording to the recording file.
        /// </summary>
        /// <param name="binStream">Sample set to write</param>
        /// <returns>Task for async.</returns>
        public async Task WriteAsync(TcIoTBinaryStream binStream)
        {
            await Task.Run(() => this.Write(binStream)).ConfigureAwait(false);
            return;
        }

        /// <summary>
        /// Writes a recording to the defined recording file compressed.
        /// </summary>
        /// <param name="path">Path to recording file to generate to be added to the current recording file</param>
        /// <param name="data">The stream object to write</param>
        /// <param name="token">Cancel token for aborting</param>
        /// <returns>File table entry of the written file</returns>
        public static FileTableIndexEntry WriteCompressed(string path, TcIoTBinaryStream data, int compressionWidth, int uncompressedShift, System.Threading.CancellationToken token)
        {
            // The header is marked for run-length compression with sample support before the
            // writer is built, because the writer type comes from the header's compression method.
            var header = new TcIoTBinaryStreamHeader(1, 1, data.Header);
            header.CompressionMethod = TcIoTBinaryStreamHeader.AnalyticsCompressionMethod.Analytics_Compression_RL;
            header.AddFlag(AnalyticsHeaderFlags.SupportSample);

            using (var writer = new TcIoTFileDataWriter(path, header, compressionWidth, uncompressedShift))
            {
                writer.Write(data, token);
                // FileTableEntries flushes, so the entry reflects all samples before the writer is
                // disposed.
                return writer.FileTableEntries();
            }
        }


        private DataBase.IndexTable IndexTable;

        public void FlushSamples()
        {
            //After this give an index to the last sample flushed

            if (this.IndexTable == null)
            {
                this.IndexTable = new DataBase.IndexTable();
            }

            if (this.streamWriter != null)
            {

                //Check if File string start time is empty and we require to add the sample information, do not need to lock because there is no read or hitory data process at this point.
                if (this.FlushedSamples == 0
                    && this.Header.HasFlag(AnalyticsHeaderFlags.HeadTimeStamp)
                    && this.streamWriter.SampleCount > 0
                    )
                {
                    this.dataFileStream.WriteFileTimestampe(this.streamWriter.FirstTimestamp, this.Header.IsDcTime());
                }

                //After this give an index to the last sample flushed
                this.FlushedSamples += this.streamWriter.SampleCount;
                this.IndexTable.AddRange(this.streamWriter.Flush(this.dataFileStream, this.Header));
                // Remembers the writer's running total so FileSize only adds the data still
                // buffered.
                this.flushedDataSize = this.streamWriter.TotalDataSize;

            }
        }

        public void Flush()
        {
            this.FlushSamples();

            //Update the header and write to the file.
            if (this.Header.MajorVersion == 1)
            {
                if (this.Header.MinorVersion >= 1)
                {
                    // The header is rewritten at offset 0 and the position moved back to the end
                    // so later writes append rather than overwrite data.
                    this.dataFileStream.Seek(0, System.IO.SeekOrigin.Begin);
                    this.Header.Samples = (uint)this.SampleCount;
                    this.Header.AssignTimesFromFiletime(this.FirstSampleTime, this.LastSampleTime);
                    this.dataFileStream.Write(this.Header.GetRawBytes(), 0, Header.HeadSize);
                    this.dataFileStream.Seek(0, System.IO.SeekOrigin.End);
                }
            }
            this.dataFileStream.Flush();
        }

        public FileTableIndexEntry FileTableEntries()
        {
            this.Flush();

            // Calculate return values
            var fileName = System.IO.Path.GetFileNameWithoutExtension(this.FilePath);
            // Times come from the header updated by the preceding Flush; DC times are converted so
            // the entry always holds file times.
            long startTime = this.Header.StreamStartTime;
            long stopTime = this.Header.StreamStopTime;

            if (this.Header.IsDcTime())
            {
                startTime = TimeHelper.DcTimeToFileTime(startTime);
                stopTime = TimeHelper.DcTimeToFileTime(stopTime);
            }

            int cycleTime = (int)this.Header.CycleTime;


            return new DataBase.FileTableIndexEntry(-1, fileName, startTime, stopTime, cycleTime, this.IndexTable);
        }


        #region IDisposable Support
        private bool disposedValue = false; 
        protected virtual void Dispose(bool disposing)
        {
            if (!this.disposedValue)
            {
                if (disposing)
                {
                    this.Flush();
                    if (this.ownWriter && this.streamWriter != null)
                    {
                        this.streamWriter.Dispose();
                    }
                    this.streamWriter = null;
                    this.dataFileStream.Dispose();
                    this.dataFileStream = null;
                }

                this.disposedValue = true;
            }
        }
        public void Dispose()
        {
            this.Dispose(true);
        }
        #endregion
    }
}
