/*
 * Runs an in-process MQTT broker on a free loopback port. Before each test it starts an instance
 * server that publishes an online description for a fresh provider GUID under "Plant/" and records
 * every service request it receives. Each test then builds clients from the same factory, on their
 * own connections to that broker, and follows one command or message from end to end. The tests
 * cover discovery and the Info reply, a second server attached to the shared connection,
 * addressing by provider GUID, historical data commands with and without a description set
 * beforehand, and stored symbol info. Every wait is bounded by Wait, so a lost message fails the
 * test instead of hanging it.
 */
using TF3520.Tests.Mqtt;
using TwinCAT.Analytics.StorageProvider.ASP_Enum;
using TwinCAT.Analytics.StorageProvider.Communication;
using TwinCAT.Analytics.StorageProvider.Communication.Client;
using TwinCAT.Analytics.StorageProvider.Communication.Provider;
using TwinCAT.Analytics.StorageProvider.Communication.Server;
using TwinCAT.Analytics.StorageProvider.Distributor;
using TwinCAT.Analytics.StorageProvider.Info;
using TwinCAT.Analytics.StorageProvider.Payload.Cmd;
using TwinCAT.Analytics.StorageProvider.Payload.Desc;
using TwinCAT.IoT.Communication;
using TwinCAT.IoT.MQTT;
using Xunit;
using ServiceType = TwinCAT.Analytics.StorageProvider.Communication.StorageProviderInstanceServiceEventArgs.ServiceType;

namespace TF3520.Tests.Client
{
    /// <summary>014: an instance server (as the service creates it) and the clients of the provider client library on one distributor.</summary>
    public class ProviderClientTests : IAsyncLifetime
    {
        /// <summary>
        /// Upper bound for every awaited reply or event; when a message never comes, WaitAsync
        /// throws a TimeoutException after this time.
        /// </summary>
        static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);
        /// <summary>
        /// Each test instance probes its own port, and the broker and every connection made by
        /// Mqtt() use this number.
        /// </summary>
        readonly int port = MqttBroker.FreePort();
        readonly Guid providerGuid = Guid.NewGuid();
        readonly TcIoTClientInstanceFactory factory = new();
        TcIoTServer broker;
        TcAlyStorageProviderInstanceServer server;
        /// <summary>
        /// Every service request the server receives, filled by the handler added in
        /// InitializeAsync; the handler takes the lock before adding, and tests read the list after
        /// their awaits.
        /// </summary>
        readonly List<StorageProviderInstanceServiceEventArgs> services = new();

        public async Task InitializeAsync()
        {
            broker = new TcIoTServer("127.0.0.1", port);
            await broker.Start(false);
            server = new TcAlyStorageProviderInstanceServer(factory)
            {
                MainTopic = "Plant/",
                ProviderGuid = providerGuid,
                Flags = IotClientFlags.ValidatedStatusByMessage | IotClientFlags.ServerAvailableByExtMessage | IotClientFlags.TopicRootless
            };
            // Init connects at once: Connected is asserted on the next line without any wait.
            server.Init(Mqtt(), "InstanceServerClient");
            Assert.True(server.Connected);
            var info = new TcIoTAlySP_Desc.AnalyticsStorageProviderInfo { ProviderGuid = providerGuid, Comment = "Line 1" };
            // The comment and version string set here are what discovery later reads back from the
            // client; 0 is the success code of the send and notification calls throughout these
            // tests.
            Assert.Equal(0, server.SendDeviceInstanceDescription(new TcIoTAlySPInstance_Desc { Online = true, Version = "1.0.12.2", Info = info }));
            Assert.Equal(0, server.AddStorageProviderServiceNotification());
            // Added before any test code runs, so each request is recorded here; handlers that
            // tests add later run alongside this one.
            server.ServiceReceived += (s, e) => { lock (services) services.Add(e); };
        }

        public async Task DisposeAsync()
        {
            server.Dispose();
            await broker.Stop();
        }

        /// <summary>
        /// Each call makes a new MQTT communication to the test broker, so a client or server gets
        /// its own connection unless it is handed an existing one.
        /// </summary>
        TcIoTCommunication_MQTT Mqtt() => new(new ConnectionSettings { Broker = "127.0.0.1", BrokerPort = port });

        [Fact]
        public async Task ProviderFindsTheInstanceWhichAnswersAnInfoCommand()
        {
            // The server answers an Info command on its result topic, as the service's InfoService does.
            server.ServiceReceived += (s, e) =>
            {
                // Only Info commands are answered, and the reply's record name echoes the
                // requested info type, so the assertion below can see which type arrived.
                if (e.Type != ServiceType.Service_Info) return;
                using var cmd = new TcIoTAlySPInfo_Cmd(e.Data, false);
                using var stream = new TcIoTAlySPHistoricalStream_Desc { StreamTopic = "Plant/Logger", RecordName = cmd.InfoType.ToString() };
                // Published on the result topic named inside the command, which the client
                // subscribed to before sending it.
                server.SendData(cmd.ResultTopic, stream.RawData);
            };

            using var provider = new TcAlyStorageProviderInstanceProvider(factory);
            var found = new TaskCompletionSource<ITcAlyStorageProviderInstanceClient>(TaskCreationOptions.RunContinuationsAsynchronously);
            // The first client the provider announces completes the task; TrySetResult ignores any
            // later announcement.
            provider.AnalyticsStorageProviderClient_Receive += (s, e) => found.TrySetResult(e.Client);
            // The handler is attached before Init so that an announcement made during or right
            // after Init is not missed.
            provider.Init(Mqtt(), "");
            var client = await found.Task.WaitAsync(Wait);
            // The announced client and the one the provider returns for the GUID are the same
            // object.
            Assert.Same(client, provider.FindAlySPInstanceByProviderGuid(providerGuid));
            Assert.Equal(("Line 1", new Version(1, 0, 12, 2)), (client.Info.Comment, client.Version));

            // A new GUID in the result topic keeps this reply apart from any other message on the
            // broker.
            string resultTopic = "Plant/Results/" + Guid.NewGuid();
            var answer = new TaskCompletionSource<DataEventArgs>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Bytes_Receive can carry other topics, so only a message whose Sender equals the
            // result topic completes the task.
            client.Bytes_Receive += (s, e) => { if (e.Sender == resultTopic) answer.TrySetResult(e); };
            // The client subscribes before the command is sent, so the reply cannot arrive before
            // it listens.
            Assert.Equal(0, client.AddNotification(resultTopic));
            Assert.Equal(0, client.SendInfoCmd(AlySPInfoType.GetHistoricalStreamList, resultTopic));

            using var desc = new TcIoTAlySPHistoricalStream_Desc((await answer.Task.WaitAsync(Wait)).Data, false);
            Assert.Equal(("Plant/Logger", "GetHistoricalStreamList"), (desc.StreamTopic, desc.RecordName));
            // Exactly one request reached the server, and its topic is built from the main topic,
            // the provider GUID and the Info command path.
            var request = Assert.Single(services);
            Assert.Equal($"Plant/TcAnalyticsStorageProvider/{providerGuid}/Services/Info/Cmd", request.Sender);

            // An empty description is the instance going away.
            var changed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            provider.AnalyticsStorageProviderClientListChanged += (s, e) => changed.TrySetResult();
            // Sending an empty byte array as the description raises the list-changed event, after
            // which the provider holds no clients.
            Assert.Equal(0, server.SendDeviceInstanceDescription(Array.Empty<byte>()));
            await changed.Task.WaitAsync(Wait);
            Assert.Empty(provider.StorageProviderClients);
        }

        [Fact]
        public async Task AttachedServerPublishesOnTheSharedConnectionAndLeavesItOpen()
        {
            // As the service's message provider: a second server on the instance server's connection.
            var messages = new TcAlyStorageProviderInstanceServer(factory) { MainTopic = "Plant/", ProviderGuid = providerGuid, Flags = IotClientFlags.AttachCommunication };
            // With AttachCommunication and the existing communication passed in, the second server
            // reuses that connection instead of opening its own.
            messages.Init(server.Communication, "ProvideMessagesService");
            Assert.Same(server.Communication, messages.Communication);
            Assert.Equal(0, messages.SendEventMessage(1, MessageSeverity.Warning, "Storage full"));
            // Disposing the attached server does not close the shared connection, as the next
            // assertion checks.
            messages.Dispose();
            Assert.True(server.Connected);

            // This client is addressed by main topic and provider GUID alone, on its own
            // connection, without waiting for discovery.
            using var client = TcAlyStorageProviderInstanceProvider.GetProviderInstanceClient(factory, Mqtt(), "Plant", providerGuid, IotClientFlags.None);
            var received = new TaskCompletionSource<StorageProviderEventMessageEventArgs>(TaskCreationOptions.RunContinuationsAsynchronously);
            client.EventMsg_Receive += (s, e) => received.TrySetResult(e);
            // The message was published before this client existed, so receiving it within Wait
            // shows the broker kept it for a later subscriber.
            Assert.Equal(0, client.AddMessageNotification());
            var msg = (await received.Task.WaitAsync(Wait)).Message;
            Assert.Equal((1u, MessageSeverity.Warning, "Storage full"), (msg.ID, msg.Severity, msg.Message));
        }

        [Fact]
        public async Task CommandsReachOnlyTheAddressedInstance()
        {
            // A pipeline command goes to a topic with the pipeline in it (a '+' level of the service topics).
            var pipeline = new TaskCompletionSource<ServiceType>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Completes with the type of the first request of any kind that the server gets.
            server.ServiceReceived += (s, e) => pipeline.TrySetResult(e.Type);
            using var client = TcAlyStorageProviderInstanceProvider.GetProviderInstanceClient(factory, Mqtt(), "Plant", providerGuid, IotClientFlags.ReserveWriteAccessTokens);
            // A new pipeline GUID on every run; the server receives the command all the same.
            Assert.Equal(0, client.SendRuleEnginePipelineCmd(new TcIoTAlySPRuleEnginePipeline_Cmd { RuleEnginePipeline = Guid.NewGuid() }));
            Assert.Equal(ServiceType.Service_RuleEnginePipelineCmd, await pipeline.Task.WaitAsync(Wait));

            // A provider GUID nobody serves: the command is published, nothing answers and no description comes.
            using var unknown = TcAlyStorageProviderInstanceProvider.GetProviderInstanceClient(factory, Mqtt(), "Plant", Guid.NewGuid(), IotClientFlags.ReserveWriteAccessTokens);
            Assert.True(unknown.Connected);
            Assert.Equal(0, unknown.SendInfoCmd(AlySPInfoType.GetHistoricalStreamList, "Plant/Results/unknown"));
            // No server publishes a description for this GUID, so none ever arrives.
            Assert.Null(unknown.InstanceDescription); // after waiting its Timeout
            // The list still holds only the pipeline command, so the command for the unknown GUID
            // did not reach this server.
            Assert.Single(services);
        }

        [Fact]
        public async Task HistoricalStreamClientSendsTheRequestedRecordAndRange()
        {
            // The command of this overload is sent after the reply topics are subscribed.
            var request = new TaskCompletionSource<byte[]>(TaskCreationOptions.RunContinuationsAsynchronously);
            server.ServiceReceived += (s, e) => { if (e.Type == ServiceType.Service_GetHistoricalData) request.TrySetResult(e.Data); };
            using var client = TcAlyStorageProviderInstanceProvider.GetProviderInstanceClient(factory, Mqtt(), "Plant", providerGuid, IotClientFlags.ReserveWriteAccessTokens);
            using var stream = client.CreateHistoricalBinaryStreamClient($"Plant/TcAnalyticsStorageProvider/{providerGuid}/Historical/Machine/Bin/Tx/Desc");
            using (var desc = new TcIoTAlySPHistoricalStream_Desc { StreamTopic = "Plant/Machine", HistStreamID = 7 })
                stream.SetDescription(desc.RawData);
            Assert.Equal(0, stream.Connect());

            // Asks for record 12 over timestamps 100 to 200, with all symbols and an explicit
            // result topic; 0 means the command was sent.
            Assert.Equal(0, await stream.GetHistoricalDataAsync(12L, 100, 200, SymbolMode.All, new List<HistoricalSymbol>(), "Plant/Results/history"));
            using var cmd = new TcIoTAlySPGetHistorical_Cmd(await request.Task.WaitAsync(Wait), false);
            // The command carries the call's arguments plus the stream topic and HistStreamID from
            // the description set earlier; the ID 7 comes back as RecordingID.
            Assert.Equal((12L, 100L, 200L, "Plant/Results/history", "Plant/Machine", 7L),
                (cmd.RecordID, cmd.StartTimestamp, cmd.EndTimestamp, cmd.ResultTopic, cmd.Topic, cmd.RecordingID));
        }

        [Fact]
        public async Task HistoricalStreamClientWaitsForTheDescriptionOfARequestMadeBeforeItCame()
        {
            // The description comes on the stream's Desc topic only after the request is made.
            var request = new TaskCompletionSource<byte[]>(TaskCreationOptions.RunContinuationsAsynchronously);
            server.ServiceReceived += (s, e) => { if (e.Type == ServiceType.Service_GetHistoricalData) request.TrySetResult(e.Data); };
            string descTopic = $"Plant/TcAnalyticsStorageProvider/{providerGuid}/Historical/Machine/Bin/Tx/Desc";
            using var client = TcAlyStorageProviderInstanceProvider.GetProviderInstanceClient(factory, Mqtt(), "Plant", providerGuid, IotClientFlags.ReserveWriteAccessTokens);
            using var stream = client.CreateHistoricalBinaryStreamClient(descTopic);
            Assert.Equal(0, stream.Connect());
            using var desc = new TcIoTAlySPHistoricalStream_Desc { StreamTopic = "Plant/Machine", HistStreamID = 7 };
            // The description is published on the Desc topic about 200 ms later, while the request
            // below is already waiting.
            _ = Task.Delay(200).ContinueWith(_ => server.SendData(descTopic, desc.RawData, true));

            // The shorter overload; the command it sends must carry data from the late
            // description, so the call has to wait for it.
            Assert.Equal(0, await stream.GetHistoricalDataAsync(12, 100, 200));
            using var cmd = new TcIoTAlySPGetHistorical_Cmd(await request.Task.WaitAsync(Wait), false);
            // The topic Plant/Machine and RecordingID 7 can only come from the description that
            // arrived after the request was made.
            Assert.Equal((12L, "Plant/Machine", 7L), (cmd.RecordID, cmd.Topic, cmd.RecordingID));
        }

        [Fact]
        public async Task RawSymbolInfoOfAHistoricalStreamIsFoundByItsTopic()
        {
            byte[] symbols = { 1, 2, 3 };
            string symbolTopic = $"Plant/TcAnalyticsStorageProvider/{providerGuid}/Historical/Machine/Bin/Tx/Symbols";
            // The symbol info is published before the client exists, and the ProvideHistStreams
            // client picks it up after it connects.
            Assert.Equal(0, server.SendData(symbolTopic, symbols, true));
            using var client = TcAlyStorageProviderInstanceProvider.GetProviderInstanceClient(factory, Mqtt(), "Plant", providerGuid, IotClientFlags.ProvideHistStreams);
            // Polls every 50 ms until the symbol info appears or Wait has passed, since no event
            // signals its arrival.
            for (var until = DateTime.UtcNow + Wait; client.GetRawSymbolInfo("Machine") == null && DateTime.UtcNow < until;)
                await Task.Delay(50);
            Assert.Equal(symbols, client.GetRawSymbolInfo("Machine"));
            // Both the short name "Machine" and the full symbol topic return the same bytes.
            Assert.Equal(symbols, client.GetRawSymbolInfo(symbolTopic));
        }
    }
}
