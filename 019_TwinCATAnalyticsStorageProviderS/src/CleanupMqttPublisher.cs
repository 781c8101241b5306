/*
 * Streams the stored data of one record's time window to an MQTT topic, keeping one live
 * connection per cleanup key in a concurrent dictionary. PublishWindow filters out input with
 * nothing to send, picks the topic, and gets or replaces the key's connection. It then blocks
 * until the async publish has finished. That publish holds the connection's gate, sends
 * description and symbol info when needed, and then sends every non-empty chunk from a storage
 * reader. Any exception is logged, the key's connection is released and the call returns false.
 * Dispose takes the same gate, so it waits for a running publish.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using TwinCAT.Analytics.StorageProvider.Info;
using TwinCAT.Analytics.StorageProvider.Logger;
using TwinCAT.Analytics.StorageProvider.Settings;
using TwinCAT.Analytics.StorageProvider.Storage;
using TwinCAT.IoT;
using TwinCAT.IoT.Communication.Client;
using TwinCAT.IoT.Communication.PayLoad;
using TwinCAT.IoT.Definition;
using TwinCAT.IoT.MQTT;

namespace TwinCAT.Analytics.StorageProvider.StorageSlave.Cleanup
{
    /// <summary>
    /// Publishes the time window of a cleaned-up record via MQTT through
    /// the TcIoT binary-stream infrastructure.
    ///
    /// Each Cleanup gets its own connection and result topic. The very
    /// first publish on a connection sends the binary-stream description plus
    /// the symbol info; subsequent publishes of the same recording only stream
    /// the matching window, one of another recording sends its description first.
    /// </summary>
    internal sealed class CleanupMqttPublisher : ICleanupPublisher
    {
        /// <summary>
        /// Prefix of the fallback topic: the key's Guid is appended, giving "CleanupStream/"
        /// followed by the Guid in its default hyphenated form.
        /// </summary>
        private const string DefaultResultTopicBase = "CleanupStream/";

        /// <summary>
        /// Invoked on each use rather than cached, so the current store is seen; it may yield null,
        /// which every call site here handles.
        /// </summary>
        private readonly Func<DataStore> _storageAccessor;
        /// <summary>
        /// A key's entry is removed only by Release, while GetOrCreateConnection may swap in a new
        /// value for it.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, CleanupPublisherConnection> _connections
            = new ConcurrentDictionary<Guid, CleanupPublisherConnection>();

        internal CleanupMqttPublisher(Func<DataStore> storageAccessor)
        {
            _storageAccessor = storageAccessor ?? throw new ArgumentNullException(nameof(storageAccessor));
        }

        /// <summary>
        /// True means published or nothing to publish (null record, empty settings, no recording
        /// info); false means the store is not connected, a send failed, the reader was canceled or
        /// an exception was caught.
        /// </summary>
        public bool PublishWindow(Guid cleanupKey,
                                  string resultTopic,
                                  string connSettings,
                                  RecordInfo record,
                                  long fromTimestamp,
                                  long toTimestamp)
        {
            // A null record has no window to send and counts as success.
            if (record == null)
            {
                return true;
            }

            // Missing broker settings are only logged; the window still counts as done and no
            // connection is opened.
            if (string.IsNullOrEmpty(connSettings))
            {
                ASP_Logging.LogCleanupSpecificWarning(
                    "no usable broker settings for publish; skipping publish.",
                    _storageAccessor()?.StorageGuid ?? Guid.Empty,
                    cleanupKey);
                return true;
            }

            // A null or empty resultTopic falls back to the default topic built from the key.
            string topic = ResolveResultTopic(cleanupKey, resultTopic);

            try
            {
                CleanupPublisherConnection connection = GetOrCreateConnection(cleanupKey, topic, connSettings);
                // GetAwaiter().GetResult() rethrows the original exception instead of an
                // AggregateException, so the catch below logs the real message.
                return PublishWindowAsync(connection, record, fromTimestamp, toTimestamp).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                ASP_Logging.LogCleanupSpecificWarning(
                    $"publish of record {record.RecordID} failed: {ex.Message}",
                    _storageAccessor()?.StorageGuid ?? Guid.Empty,
                    cleanupKey);
                // Dropping the connection after a failure makes the next call for this key build a
                // new one, which sends the description again.
                Release(cleanupKey);
                return false;
            }
        }

        public void Release(Guid cleanupKey)
        {
            // TryRemove makes releasing an unknown or already released key a no-op.
            if (_connections.TryRemove(cleanupKey, out CleanupPublisherConnection connection))
            {
                connection.Dispose();
            }
        }

        private static string ResolveResultTopic(Guid cleanupKey, string resultTopic)
        {
            if (!string.IsNullOrEmpty(resultTopic))
            {
                return resultTopic;
            }

            return $"{DefaultResultTopicBase}{cleanupKey}";
        }

        private CleanupPublisherConnection GetOrCreateConnection(Guid cleanupKey, string topic, string settingsString)
        {
            // Adds a fresh connection when the key is absent; otherwise the update delegate keeps
            // or replaces the existing one.
            return _connections.AddOrUpdate(
                cleanupKey,
                _ => CreateConnection(topic, settingsString),
                (_, existing) =>
                {
                    // Reuses the connection only when both topic and settings string are
                    // unchanged; otherwise the old one is disposed, once a publish running on
                    // it has finished, and a new one sends its description anew.
                    if (existing.Matches(topic, settingsString))
                    {
                        return existing;
                    }
                    existing.Dispose();
                    return CreateConnection(topic, settingsString);
                });
        }

        /// <summary>
        /// Runs inside PublishWindow's try, so an exception while parsing settings or building the
        /// client is logged there and yields false.
        /// </summary>
        private static CleanupPublisherConnection CreateConnection(string topic, string settingsString)
        {
            ASPMqttConnectionSettings mqttSettings = ASPMqttConnectionSettings.FromString(settingsString);
            TcIoTCommunication_MQTT comm = new TcIoTCommunication_MQTT(mqttSettings);
            TcIoTBinaryStreamClient client = new TcIoTBinaryStreamClient
            {
                StreamTopic = topic
            };
            // The client is bound to its communication before the connection is stored and handed
            // out.
            client.Init(comm);
            return new CleanupPublisherConnection(client, comm, topic, settingsString);
        }

        private async Task<bool> PublishWindowAsync(
            CleanupPublisherConnection connection,
            RecordInfo record,
            long fromTimestamp,
            long toTimestamp)
        {
            // Without historical recording info there is nothing to stream, which counts as
            // success.
            HistoricalRecordingInfo recordingInfo = record.HistoricalRecordingInfo;
            if (recordingInfo == null)
            {
                return true;
            }

            DataStore readStore = _storageAccessor();
            // An absent or disconnected store returns false, so the window counts as not
            // published.
            if (readStore == null || readStore.StorageStatus != eStorageStatus.Connected)
            {
                return false;
            }

            // One publish at a time per connection, so the description flags and the data chunks
            // of two windows never interleave.
            await connection.Gate.WaitAsync().ConfigureAwait(false);
            try
            {
                DataStorageReader reader = null;
                try
                {
                    // Description and symbol info go out on the first publish of a connection
                    // and again for a window of another recording; the layout id is cached for
                    // later windows.
                    if (!connection.DescriptionSent || connection.RecordingID != recordingInfo.HistoricalID)
                    {
                        readStore.GetSymInfo(recordingInfo, out byte[] symbolInfo);
                        readStore.GetHeader(recordingInfo, out Guid layoutId, out uint cycleTime, out uint dataSize);

                        // Guid.Parse throws on a malformed SystemID; the exception reaches the
                        // catch in PublishWindow.
                        TcIoTStream_Desc streamDesc = new TcIoTStream_Desc
                        {
                            SystemID  = Guid.Parse(recordingInfo.SystemID),
                            Layout    = layoutId,
                            Source    = "TwinCAT Analytics Storage Provider Cleanup",
                            CycleTime = cycleTime,
                            DataSize  = dataSize
                        };

                        // A send that fails returns its error code instead of throwing; the window
                        // then counts as not published, so its data are kept.
                        if (connection.StreamClient.SendStreamDescription(streamDesc) != 0 || connection.StreamClient.SendStreamSymbolInfo(symbolInfo) != 0)
                        {
                            return false;
                        }
                        // The state is recorded only after both sends succeed, so a failed
                        // description is retried on the next publish.
                        connection.Layout = layoutId;
                        connection.RecordingID = recordingInfo.HistoricalID;
                        connection.DescriptionSent = true;
                    }

                    // Later windows of the same recording reuse the layout of its description.
                    Guid layout = connection.Layout;

                    // The reader gets just this one record, bounded by fromTimestamp and
                    // toTimestamp.
                    List<RecordInfo> records = new List<RecordInfo> { record };
                    reader = new DataStorageReader(
                        readStore,
                        fromTimestamp,
                        toTimestamp,
                        recordingInfo,
                        records,
                        new List<IoT.Communication.Stream.TcIoTSymbol>(),
                        ASP_Enum.SymbolMode.All,
                        layout,
                        false)
                    {
                        MaxStreamDataLengthKB          = 1024,
                        MaxStreamSampleCountTo         = 1000,
                        MaxStreamSampleCountFrom       = 100,
                        MaxStreamSampleCountStep       = 500,
                        HasActiveRecording             = false
                    };

                    reader.Start(0);

                    // Keeps reading while the reader is restarting, even if it already reports end
                    // of data or cancellation.
                    while ((!reader.EndOfData && !reader.Canceled) || reader.Restarting)
                    {
                        byte[] data = await reader.GetData();
                        // Null or empty chunks are never sent.
                        if (data != null && data.Length > 0)
                        {
                            if (connection.StreamClient.SendStreamData(data) != 0)
                            {
                                return false;
                            }
                        }
                        else if (!reader.Canceled && !reader.EndOfData)
                        {
                            // Waits 50 ms before polling again only while the reader is still
                            // active; once it has ended or been canceled the loop condition is
                            // re-checked without delay.
                            await Task.Delay(50);
                        }
                    }

                    // Reaching the end counts as published only if the reader was not canceled.
                    return !reader.Canceled;
                }
                finally
                {
                    // Disposes the reader on every exit, including the early returns after a
                    // failed send.
                    reader?.Dispose();
                }
            }
            finally
            {
                // Released in the outer finally, so an exception still frees the gate for the next
                // publish or for Dispose.
                connection.Gate.Release();
            }
        }
    }

    /// <summary>
    /// Bundles a stream client and its communication with the topic and settings they were built
    /// from; the recording state below is read and written only while Gate is held.
    /// </summary>
    internal sealed class CleanupPublisherConnection : IDisposable
    {
        internal readonly TcIoTBinaryStreamClient StreamClient;
        internal readonly ITcIoTCommunication Communication;
        private readonly string _topic;
        private readonly string _settingsString;

        /// <summary>
        /// Set only after both description and symbol info were sent; together with RecordingID it
        /// decides whether the description must be sent again.
        /// </summary>
        internal bool       DescriptionSent { get; set; }
        internal Guid       Layout          { get; set; }
        internal long       RecordingID     { get; set; }
        /// <summary>
        /// Count 1 of 1: exactly one holder at a time, shared by publishing and Dispose.
        /// </summary>
        internal readonly SemaphoreSlim Gate = new SemaphoreSlim(1, 1);

        internal CleanupPublisherConnection(
            TcIoTBinaryStreamClient streamClient,
            ITcIoTCommunication communication,
            string topic,
            string settingsString)
        {
            StreamClient   = streamClient;
            Communication  = communication;
            _topic         = topic;
            _settingsString = settingsString;
        }

        /// <summary>
        /// Both strings must match exactly (ordinal comparison); any change to either one leads to
        /// a new connection.
        /// </summary>
        internal bool Matches(string topic, string settingsString) =>
            _topic == topic && _settingsString == settingsString;

        public void Dispose()
        {
            // Waits for a publish that holds the gate, so its sends and its Release never meet
            // a closed connection; the gate is handed back for a publish still waiting on it.
            Gate.Wait();
            // The client is disposed before the communication it was initialized with.
            StreamClient?.Dispose();
            ((IDisposable)Communication)?.Dispose();
            Gate.Release();
        }
    }
}
