using System;
using TwinCAT.Analytics.StorageProvider.Storage.EvtArgs;

namespace TwinCAT.Analytics.StorageProvider.Helper.Interfaces
{
    /// <summary>
    /// Controls replay of recorded data as streams, addressed by stream guid or by result topic.
    /// </summary>
    public interface IHistoricalStreamMan
    {
        void Start();
        System.Threading.Tasks.Task Stop();
        void Close();
        event EventHandler<ActiveHistoricalStreamsUpdateEventArgs> ActiveHistoricalStreamsUpdated;
        /// <summary>
        /// Looks up a stream by its result topic; returns false when no stream uses that topic.
        /// </summary>
        bool GetHistoricalStreamByResult(string resultTopic, out Guid histStreamGuid);
        bool Exists(Guid streamGuid);
        bool Any();
        void PauseHistoricalStream(Guid streamGuid);
        /// <summary>
        /// A zero limit is the value a caller gets by leaving that argument out.
        /// </summary>
        void ContinueHistoricalStream(Guid streamGuid, int maxSampleCount = 0, int maxPackageSize_kb = 0, int sendDuration_ms = 0);
        void StopHistoricalStream(Guid streamGuid);
        void RestartHistoricalStream(Guid streamGuid, long restartTimestamp, long UserSampleTime);
        /// <summary>
        /// Returns whether a stream with that result topic was found and cancelled.
        /// </summary>
        bool CancelHistoricalStream(string resultTopic);
        bool CancelHistoricalStream(Guid StreamGuid);
        void CancelAllHistoricalStreams();
        void CancelAllHistoricalStreams_Storage(Guid storageGuid);
        void HistoricalStream_Update(Guid streamGuid, int maxSampleCount, int maxPackageSize_kb, int sendDuration_ms);
        System.Collections.Generic.IEnumerable<TwinCAT.Analytics.StorageProvider.Info.HistoricalStream> Items { get; }
        Guid StartHistoricalRecordStream(long recordID, long startTimestamp, long endTimestamp, string resultTopic, string topic, Guid layout, string streamSystemID, ASP_Enum.SymbolMode mode, System.Collections.Generic.List<TwinCAT.Analytics.StorageProvider.Info.HistoricalSymbol> symbols, ASP_Enum.RawDataFormat outputFormat, uint maxSampleCount, long userSampleTime, long recordingId = -1, Guid brokerGuid = default, bool streamInternally = false, bool pauseMode = false);
    }
}
