/*
 * Contract for one stored data stream that both writes and reads. Incoming samples are buffered,
 * then flushed to the store by WriteToStore; the buffer and blob timestamps show what is still
 * pending. Reading streams a time range into an IDataStorageReader, and diagnostics leave through
 * the TraceMsgSend event.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using TwinCAT.Analytics.StorageProvider.ASP_Enum;
using TwinCAT.Analytics.StorageProvider.Info;
using TwinCAT.IoT.Communication.Stream;

namespace TwinCAT.Analytics.StorageProvider.Storage
{
    public interface IDataStorageItem
    {
        event EventHandler<TraceMsgEventArgs> TraceMsgSend;

        RecordInfo_Status RecInfo_Status { get; }


        bool ApplyRuntimeMetadataUpdate(string systemIDAlias, LocationInfo locationInfo);

        bool ApplyExternalStartUpdate(long startTicks);

        long MaxWriteLength { get; } //in ms

        long MinWritePeriodMs { get; }

        bool bConnectionError { get; }

        long CurrentBufferLength { get; }

        long CurrentBuffer_FirstTimestamp { get; }

        long CurrentBuffer_LastTimestamp { get; }

        long CurrentBlob_FirstTimestamp { get; }

        long CurrentBlob_LastTimestamp { get; }

        void Close();

        Task GetStreamDataAsync(long startTimestamp, long endTimestamp, long recordId, List<TcIoTSymbol> symList, SymbolMode symbolMode, Guid layout, long userSampleTime, IDataStorageReader reader, CancellationToken ct, Task lastTask);

        void CreateLiveRecordingData(TcIoTStreamSample sample, List<TcIoTSymbol> symList, SymbolMode symbolMode, int nTh, uint cycleTime, IDataStorageReader reader, CancellationToken ct);


        void CloseWritingBlob(string blobMsg);

        /// <summary>
        /// Buffers only; data reaches the store through WriteToStore.
        /// </summary>
        void BufferStreamData(TcIoTBinaryStreamSample sample);

        Task WriteToStore(CancellationToken token = default);

        void UpdateFileMetadata();

        bool ShouldFlushByMinWritePeriod();


        /// <summary>
        /// The optional reporter receives an int progress value paired with a message text.
        /// </summary>
        Task InsertAlyFileData(string filePath, bool copyData, CancellationToken ct, IProgress<(int progress, string message)> info = null);

        TcIoTBinaryStreamSample[] GetBufferDataSamples();
    }
}
