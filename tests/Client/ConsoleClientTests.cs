/*
 * Runs the storage provider's console client as a separate process and checks its effect from the
 * receiving side. Commands that create configuration are verified by reading the written files
 * back through the settings classes. Service commands are caught by an instance server connected
 * to a local MQTT broker. InitializeAsync starts that broker on a free port and the server with
 * the provider Guid that the client is told to use. One shared completion source is resolved by
 * the first record-data or historical-data command, and DisposeAsync disposes the server before it
 * stops the broker.
 */
using System.Text.RegularExpressions;
using TF3520.Tests.Mqtt;
using TwinCAT.Analytics.StorageProvider.ASP_Enum;
using TwinCAT.Analytics.StorageProvider.Communication;
using TwinCAT.Analytics.StorageProvider.Communication.Server;
using TwinCAT.Analytics.StorageProvider.Distributor;
using TwinCAT.Analytics.StorageProvider.Helper.Definitions;
using TwinCAT.Analytics.StorageProvider.Payload.Cmd;
using TwinCAT.Analytics.StorageProvider.Payload.Desc;
using TwinCAT.Analytics.StorageProvider.Settings;
using TwinCAT.IoT.Communication;
using TwinCAT.IoT.MQTT;
using Xunit;
using ServiceType = TwinCAT.Analytics.StorageProvider.Communication.StorageProviderInstanceServiceEventArgs.ServiceType;

namespace TF3520.Tests.Client
{
    /// <summary>
    /// The console client program (028, out/Client) started with its arguments, in the test data folder:
    /// the configuration files it writes are read back by the service's settings classes; its commands reach
    /// an instance server (014, as the service creates it) on a distributor and parse back with 002's commands.
    /// </summary>
    public class ConsoleClientTests : IAsyncLifetime
    {
        /// <summary>
        /// This is the upper bound for a command to arrive; past it, WaitAsync throws a
        /// TimeoutException and the test fails.
        /// </summary>
        static readonly TimeSpan Wait = TimeSpan.FromSeconds(30);
        /// <summary>
        /// xUnit builds a new object for each test, so every test gets its own broker port and
        /// provider Guid.
        /// </summary>
        readonly int port = MqttBroker.FreePort();
        readonly Guid providerGuid = Guid.NewGuid();
        TcIoTServer broker;
        TcAlyStorageProviderInstanceServer server;
        /// <summary>
        /// The first matching ServiceReceived event completes this source; TrySetResult drops any
        /// later one.
        /// </summary>
        readonly TaskCompletionSource<StorageProviderInstanceServiceEventArgs> received = new(TaskCreationOptions.RunContinuationsAsynchronously);

        static async Task<(int Code, string Output)> RunClient(params string[] args)
        {
            // Runs the client executable from the client folder. Its output lines are joined with
            // newlines so that a test can search them as one string.
            var (code, lines) = await Tools.ToolProcesses.Run(ASPDefinitions.sClientFolder, "TwinCAT.Analytics.StorageProvider.Client", args);
            return (code, string.Join('\n', lines));
        }

        /// <summary>
        /// Takes the Guid between the quotes of the success message. If that message is missing,
        /// the group is empty, Guid.Parse throws, and the test fails.
        /// </summary>
        static Guid CreatedGuid(string output) => Guid.Parse(Regex.Match(output, "successfully created with guid '([^']+)'").Groups[1].Value);

        public async Task InitializeAsync()
        {
            broker = new TcIoTServer("127.0.0.1", port);
            await broker.Start(false);
            // MainTopic and the provider Guid make up the command topics asserted below, for
            // example Plant/TcAnalyticsStorageProvider/{providerGuid}/Services/RecordData/Cmd.
            server = new TcAlyStorageProviderInstanceServer(new TcIoTClientInstanceFactory())
            {
                MainTopic = "Plant/",
                ProviderGuid = providerGuid,
                Flags = IotClientFlags.ValidatedStatusByMessage | IotClientFlags.ServerAvailableByExtMessage | IotClientFlags.TopicRootless
            };
            // Connects the server through an MQTT transport to the local broker started above; the
            // sends that follow use this connection.
            server.Init(new TcIoTCommunication_MQTT(new ConnectionSettings { Broker = "127.0.0.1", BrokerPort = port }), "InstanceServerClient");
            var info = new TcIoTAlySP_Desc.AnalyticsStorageProviderInfo { ProviderGuid = providerGuid, Comment = "Line 1" };
            // Publishes the instance as online and then subscribes to service commands; each call
            // is expected to return 0.
            Assert.Equal(0, server.SendDeviceInstanceDescription(new TcIoTAlySPInstance_Desc { Online = true, Version = "2.0.0.0", Info = info }));
            Assert.Equal(0, server.AddStorageProviderServiceNotification());
            server.ServiceReceived += (s, e) =>
            {
                // as the service's recordings list: the started recording is running
                if (e.Type == ServiceType.Service_RecordData)
                    server.SendRecordDataServiceDescription(new TcIoTAlySPRecordData_Desc { Recordings = { new TcIoTAlySPRecordData_Desc.Record(1, new TcIoTAlySPRecordData_Cmd(e.Data, false), Guid.NewGuid()) } });
                // Only the two service types sent by these tests complete the source; any other
                // service event is ignored.
                if (e.Type is ServiceType.Service_RecordData or ServiceType.Service_GetHistoricalData)
                    received.TrySetResult(e);
            };
        }

        public async Task DisposeAsync()
        {
            // The server goes first so that it disconnects while the broker is still up.
            server.Dispose();
            await broker.Stop();
        }

        /// <summary>
        /// These arguments point the client at this test's broker and provider; they are spread in
        /// front of each command's own arguments.
        /// </summary>
        string[] Connection => ["-Broker", "127.0.0.1", "-Port", port.ToString(), "-ProviderGuid", providerGuid.ToString()];

        [Fact]
        public async Task BrokerConfigIsReadBackByReadBroker()
        {
            var (code, output) = await RunClient("-CreateBrokerConfig", "-Broker", "broker.plant", "-Port", "8883", "-User", "tc", "-Pwd", "secret");
            Assert.Equal(0, code);
            // The printed Guid names the saved broker file; that file is deleted at the end of the
            // test.
            var broker = ASPMqttConnectionSettings.ReadBroker().Single(b => b.BrokerGuid == CreatedGuid(output));
            // No alias argument is given, so the alias is expected to equal the broker host, and
            // the new broker is expected not to be master.
            Assert.Equal(("broker.plant", "broker.plant", 8883, "tc", "secret", false), (broker.Alias, broker.Broker, broker.BrokerPort, broker.UserID, broker.Password, broker.IsMaster));
            File.Delete(Path.Combine(ASPMqttConnectionSettings.sBrokerFolderPath, broker.BrokerGuid.ToString()));
        }

        [Fact]
        public async Task StorageConfigIsReadBackByTheSettingsFactory()
        {
            // A folder name that is unique for each run, under the test data directory.
            string folder = Path.Combine(Core.AspTestEnvironment.DataDir, "csv-" + Guid.NewGuid().ToString("N"));
            var (code, output) = await RunClient("-CreateStorageConfig", "-StorageType", "CSVFile", "-StorageName", "Line1Csv", "-StorageFolderPath", folder, "-MaxDuration", "60", "-DecimalPlaces", "3");
            Assert.Equal(0, code);
            // With dynamic, the test can read the properties of whatever settings type the factory
            // returns for the saved store type; the casts make the tuple comparison typed.
            dynamic settings = SlaveSettingsFactory.CreateFromFile(CreatedGuid(output));
            Assert.Equal((eStoreType.CSVFile, "Line1Csv"), ((eStoreType)settings.StorageInfos.DataStorageType, (string)settings.StorageInfos.StorageName));
            Assert.Equal((folder, 60, 3), ((string)settings.FolderPath, (int)settings.MaxDuration, (int)settings.DecimalPlaces));
            File.Delete(Path.Combine(SlaveSettings.StorageFolderPath, CreatedGuid(output).ToString()));

            // an unknown storage type ends the program with its error code before any settings are written
            (code, output) = await RunClient("-CreateStorageConfig", "-StorageType", "Tape");
            // The test expects exit code 255 here, and the output checks confirm that no save
            // message was printed.
            Assert.Equal(255, code);
            Assert.Contains("Unknown storage type 'Tape'", output);
            Assert.DoesNotContain("New Storage Configuration saved", output);
        }

        [Fact]
        public async Task ProviderConfigWithoutBrokerIsReadBack()
        {
            Assert.Equal(0, (await RunClient("-CreateASPConfig", "-MainTopic", "Plant/", "-Comment", "Line 1", "-EventLogTrace", "true", "-DebugLog", "true")).Code);
            var settings = new ASPConfigSettings_V2();
            Assert.True(settings.Read());
            var provider = settings.ProviderSettings;
            Assert.Equal(("Plant/", "Line 1", true, true), (provider.ProviderMainTopic, provider.ProviderComment, provider.TraceEventLogs, provider.DebugLog));
            // Neither -Broker nor -Storage is given, so both Guids stay empty, while a provider
            // Guid is still generated.
            Assert.Equal((Guid.Empty, Guid.Empty), (settings.MQTTBrokerGuid, settings.StorageGuid));
            Assert.NotEqual(Guid.Empty, provider.ProviderGuid);
            File.Delete(Path.Combine(ASPDefinitions.sConfigFolderPath, ASPConfigSettings_V2.ConfigFileName));
        }

        [Fact]
        public async Task StartRecordReachesTheRecordDataCommandTopic()
        {
            Guid storage = Guid.NewGuid();
            // Each argument maps to one field of the command checked below. For example, -Duration
            // 30 becomes Duration, TimeBased with 5 becomes RingBuffer and RingBufferParameter,
            // and the comma-separated -Symbols becomes two symbol entries.
            var (code, _) = await RunClient([.. Connection, "-StartRecord", "-Alias", "cmdTest", "-RecName", "cmdRec1", "-Topic", "TestSignals/TestStream",
                "-DataFormat", "Json", "-Duration", "30", "-Ringbuffer", "TimeBased", "-RinbufferPara", "5", "-Mode", "Subset", "-Symbols", "Variables.fCosine,Variables.fSine", "-Storage", storage.ToString()]);
            Assert.Equal(0, code);
            // Awaits the handler set up in InitializeAsync; e.Sender holds the topic on which the
            // command arrived.
            var e = await received.Task.WaitAsync(Wait);
            Assert.Equal((ServiceType.Service_RecordData, $"Plant/TcAnalyticsStorageProvider/{providerGuid}/Services/RecordData/Cmd"), (e.Type, e.Sender));
            // The payload is parsed back with the same command class that the handler uses, and
            // the using declaration disposes it at the end of the test.
            using var cmd = new TcIoTAlySPRecordData_Cmd(e.Data, false);
            Assert.Equal((RecordMode.Start, "cmdTest", "cmdRec1", "TestSignals/TestStream", RawDataFormat.Json, 30), (cmd.Recording, cmd.Alias, cmd.RecordName, cmd.Topic, cmd.DataFormat, cmd.Duration));
            Assert.Equal((CleanupMode.TimeBased, 5, SymbolMode.Subset, storage), (cmd.RingBuffer, cmd.RingBufferParameter, cmd.Mode, cmd.Storage));
            Assert.Equal(["Variables.fCosine", "Variables.fSine"], cmd.Symbols.Select(s => s.Name));
        }

        [Fact]
        public async Task GetHistoricalReachesTheGetHistoricalDataCommandTopic()
        {
            Guid layout = Guid.NewGuid();
            // -StartTime and -EndTime are expected back unchanged as 64-bit values, and
            // -MaxSamples as an unsigned count.
            var (code, _) = await RunClient([.. Connection, "-GetHistorical", "-SystemID", "c29ac2d4-76ce-ff44-4d7f-355ffbcca6bf", "-Layout", layout.ToString(), "-Topic", "TestSignals/TestStream",
                "-RecordID", "3", "-StartTime", "132696863612730000", "-EndTime", "132696864177720000", "-MaxSamples", "500", "-UsrSampleTime", "-1",
                "-ResultTopic", "_TestSignals/TestStream/123", "-DataFormat", "Bin", "-Mode", "Subset", "-Symbols", "Variables.fSine"]);
            Assert.Equal(0, code);
            var e = await received.Task.WaitAsync(Wait);
            Assert.Equal((ServiceType.Service_GetHistoricalData, $"Plant/TcAnalyticsStorageProvider/{providerGuid}/Services/GetHistoricalData/Cmd"), (e.Type, e.Sender));
            using var cmd = new TcIoTAlySPGetHistorical_Cmd(e.Data, false);
            Assert.Equal(("c29ac2d4-76ce-ff44-4d7f-355ffbcca6bf", layout, "TestSignals/TestStream", 3L), (cmd.SystemID, cmd.Layout, cmd.Topic, cmd.RecordID));
            Assert.Equal((132696863612730000L, 132696864177720000L, 500u, -1L), (cmd.StartTimestamp, cmd.EndTimestamp, cmd.MaxSampleCount, cmd.UserSampleTime));
            Assert.Equal(("_TestSignals/TestStream/123", RawDataFormat.Bin, SymbolMode.Subset), (cmd.ResultTopic, cmd.OutputFormat, cmd.Mode));
            // Assert.Single fails unless there is exactly one symbol, and it returns that symbol
            // for the name check.
            Assert.Equal("Variables.fSine", Assert.Single(cmd.Symbols).Name);
        }
    }
}
