/*
 * Defines a disposable provider that tracks historical binary streams. It exposes the current
 * stream clients and storage-provider clients, raises an event for each received stream, and
 * raises another whenever the stream list changes. Unlike the instance provider, it does not
 * extend ITcIoTClientBase, so it has no connect or publish members.
 */
using TwinCAT.Analytics.StorageProvider.Communication.Client;

namespace TwinCAT.Analytics.StorageProvider.Communication.Provider
{
    public interface ITcAlyStorageProviderHistoricalStreamProvider : IDisposable
    {
        #region Events

        event EventHandler<HistoricalBinaryStreamEventArgs>? HistoricalBinaryStream_Receive;

        event EventHandler? HistoricalBinaryStreamListChanged;

        #endregion Events

        #region Parameters

        IotClientFlags DefaultFlags { get; }
        IotClientFlags AllowedFlags { get; }

        TimeSpan Timeout { get; set; }

        Guid ProviderGuid { get; set; }

        int MainTopicIterations { get; set; }

        IotClientFlags Flags { get; set; }

        /// <summary>
        /// Nullable, unlike HistoricalBinaryStreams, so callers must handle null here.
        /// </summary>
        IEnumerable<ITcAlyStorageProviderInstanceClient>? AnalyitcsStorageProviderClients { get; }
        IEnumerable<IHistoricalBinaryStreamClient> HistoricalBinaryStreams { get; }

        #endregion Parameters
    }
}
