namespace TwinCAT.Analytics.StorageProvider.StorageSlave.SubProcessSlave.Services.Helper {

    using System;
    using System.Collections.Concurrent;
    using System.Threading;
    using System.Threading.Tasks;
    using TwinCAT.IoT.Communication.Client;
    using TwinCAT.IoT.Communication.PayLoad;
    using TwinCAT.IoT.Communication.Stream;
    using TwinCAT.IoT.Definition;
    using TwinCAT.IoT.MQTT;
    using System.Collections.Generic;
    using System.IO;

    /// <summary>
    /// Represents a stream for recording data.<br/>
    /// 
    /// This class provides functionality for forwarding recorded samples of a symbol stream.<br/>
    /// 
    /// This class provides methods to start and stop recording, add clients to receive recorded data,<br/>
    /// and add samples to be sent.
    /// </summary>
    class GetRecordDataStream {
        private Task SendTask;
        private CancellationTokenSource cts;
        private SemaphoreSlim dataReceived;
        /// <summary>
        /// Maps client id to the time it connected; the stream keeps running as long as this map is
        /// not empty.
        /// </summary>
        private ConcurrentDictionary<string, DateTime> connectedClients = new ConcurrentDictionary<string, DateTime>();
        private ConcurrentQueue<TcIoTBinaryStreamSample> rawSampleQueue = new ConcurrentQueue<TcIoTBinaryStreamSample>();

        /// <summary>
        /// Initializes a new instance of the <see cref="GetRecordDataStream"/> class.
        /// </summary>
        public GetRecordDataStream(string mainTopic, TcIoTSymbolStream symStream, TcIoTStream_Desc desc, IMqttConnectionSettings connSettings) {
            SymbolStream = symStream;
            Description = desc;
            ConnSettings = connSettings;
            Topic = mainTopic;
        }

        /// <summary>
        /// Gets the symbol stream associated with this recording stream.
        /// </summary>
        private TcIoTSymbolStream SymbolStream { get; }
        /// <summary>
        /// Gets the description of the data stream.
        /// </summary>
        private TcIoTStream_Desc Description { get; }
        /// <summary>
        /// Gets the connection settings for the data stream.
        /// </summary>
        private IMqttConnectionSettings ConnSettings { get; }
        /// <summary>
        /// Gets a value indicating whether the recording process is currently online.
        /// </summary>
        public bool Online { get; private set; }
        /// <summary>
        /// Gets the topic of the data stream.
        /// </summary>
        public string Topic { get; }

        /// <summary>
        /// Adds a client to the list of connected clients.
        /// </summary>
        public void AddClient(string clientId) {
            // A client id that is already present keeps its original connect time.
            if (!connectedClients.ContainsKey(clientId)) {
                connectedClients.TryAdd(clientId, DateTime.Now);
            }
        }
        /// <summary>
        /// Starts sending data to the connected clients.
        /// </summary>
        public void Start() {
            // A new send task is created only when none exists or the previous one has
            // completed.
            if (SendTask == null || SendTask.IsCompleted) {
                // The semaphore counts samples queued but not yet read, so each Release in AddData
                // allows exactly one dequeue.
                dataReceived = new SemaphoreSlim(0);
                cts = new CancellationTokenSource();
                SendTask = Task.Run(async () => await SendData(cts.Token));
                Online = true;
            }
        }
        /// <summary>
        /// Stops the recording process and removes the specified client from the list of connected clients.
        /// If there are no more connected clients, the recording process is also stopped.
        /// </summary>
        public void Stop(string clientId) {
            if (connectedClients.ContainsKey(clientId)) {
                connectedClients.TryRemove(clientId, out DateTime dt);
            }
            // This also runs when the client id was unknown, so stopping an unknown client still
            // ends the stream if no clients remain.
            if (connectedClients.Count == 0) {
                Kill();
            }
        }
        /// <summary>
        /// Stops sending data and performs cleanup operations.
        /// </summary>
        public void Kill() {
            if (cts != null && SendTask != null) {
                cts.Cancel();
                // Waits up to 5 s for the send loop to exit; after that the cleanup continues even
                // if the loop is still running.
                SendTask.Wait(5000);
                connectedClients.Clear();
                rawSampleQueue.Clear();
                // After Dispose, a further AddData call throws on Release until Start creates a
                // new semaphore.
                dataReceived.Dispose();
                Online = false;
            }
        }
        /// <summary>
        /// Adds an array of binary stream samples to the raw sample queue.
        /// </summary>
        /// <param name="samples">The array of binary stream samples to be added.</param>
        public void AddData(TcIoTBinaryStreamSample[] samples) {
            foreach (TcIoTBinaryStreamSample sample in samples) {
                AddData(sample);
            }
        }
        /// <summary>
        /// Adds a binary stream sample to the queue for processing.
        /// </summary>
        /// <param name="sample">The binary stream sample to add.</param>
        public void AddData(TcIoTBinaryStreamSample sample) {
            rawSampleQueue.Enqueue(sample);
            // AddData needs a prior Start, because dataReceived is only created there and calling
            // Release on null throws.
            dataReceived.Release();
        }
        /// <summary>
        /// Sends data asynchronously.<br/>
        /// 
        /// local variable <c>sw</c> of type <c>Stopwatch</c> is used to measure the elapsed time since the last time data was sent to the clients.
        /// </summary>
        private async Task SendData(CancellationToken ct) {
            try {
                using (var streamClient = new TcIoTBinaryStreamClient()) {
                    streamClient.MainTopic = Topic;
                    streamClient.Init(new TcIoTCommunication_MQTT(ConnSettings));

                    streamClient.SendStreamDescription(Description);
                    // The description and the symbol info are sent once per connection, before any
                    // data package.
                    streamClient.SendStreamSymbolInfo(SymbolStream.GetRawBuffer());

                    var header = new TcIoTBinaryStreamHeader(
                        1,
                        1, Description.DataSize,
                        TcIoTBinaryStreamHeader.AnalyticsCompressionMethod.Analytics_Compression_RL,
                        TcIoTBinaryStreamHeader.AnalyticsStreamHeaderFlags.SampleTimeStamp, (uint)Description.CycleTime,
                        Description.Layout, 0);

                    // Samples are buffered with LZ4 compression and then sent as a single package
                    // with one header.
                    using (ITcIotBinaryStreamWriter binWriter = BinaryStreamWriterFactory.CreateBinaryStreamWriter(TcIoTBinaryStreamHeader.AnalyticsCompressionMethod.Analytics_Compression_RL, 8, 100)) {
                        var sw = new System.Diagnostics.Stopwatch();
                        sw.Start();
                        foreach (TcIoTBinaryStreamSample rawSample in ReadSampleFromQueue(ct)) {
                            if (rawSample != null) {
                                binWriter.Write(rawSample);
                            }

                            // A package is sent when the buffer holds 1000 samples, or when it
                            // holds at least one sample and more than 500 ms have passed since the
                            // last send. A null from the queue after 500 ms without a sample lets
                            // this check run, so a trickle of data is sent too.
                            if (binWriter.SampleCount < 1000 && (binWriter.SampleCount <= 0 || !(sw.Elapsed.TotalMilliseconds > 500))) {
                                continue;
                            }

                            sw.Restart();

                            using (var streamData = new MemoryStream()) {

                                // Header timestamps and sample count must be set from the writer
                                // before the header is serialized, since it is written ahead of
                                // the sample data.
                                header.StreamStartTime = binWriter.FirstTimestamp;
                                header.StreamStopTime = binWriter.LastTimestamp;
                                header.Samples = (uint)binWriter.SampleCount;
                                header.WriteToStream(streamData);
                                binWriter.Flush(streamData, header);

                                await streamData.FlushAsync();

                                streamClient.SendStreamData(streamData.ToArray());
                            }
                            // The writer is reset after each send, so every package starts with an
                            // empty buffer and a fresh timestamp range.
                            binWriter.Reset();
                        }
                    }
                }
            } catch (TaskCanceledException) { /* ignore */ } catch (Exception) { Online = false; }
        }


        private IEnumerable<TcIoTBinaryStreamSample> ReadSampleFromQueue(CancellationToken cancellationToken) {
            while (!cancellationToken.IsCancellationRequested) {
                bool signaled;
                try {
                    // Cancellation makes Wait throw, and that ends the enumeration and with it the
                    // send loop.
                    signaled = dataReceived.Wait(500, cancellationToken);
                } catch { break; }

                if (!signaled) {
                    // No sample arrived in time; a null lets the send loop check its timeout.
                    yield return null;
                    continue;
                }

                if (rawSampleQueue.TryDequeue(out TcIoTBinaryStreamSample sample)) {
                    yield return sample;
                }

            }
        }
    }

}
