using System.Reflection;
using TF3520.Tests.Ads;
using TF3520.Tests.Mqtt;
using TwinCAT.Analytics.StorageProvider.Distributor;
using TwinCAT.Analytics.StorageProvider.Server;
using TwinCAT.Analytics.StorageProvider.Settings;
using TwinCAT.IoT.MQTT;
using Xunit;

namespace TF3520.Tests.Service
{
    /// <summary>
    /// Runs alone (it reads every storage and broker of the test data folder), with its own AMS router for
    /// the licence check.
    /// </summary>
    [CollectionDefinition(Collection, DisableParallelization = true)]
    public class ServiceCollection : ICollectionFixture<AdsRouterFixture>
    {
        public const string Collection = "Service";
    }

    /// <summary>
    /// The service (034 AnalyticsStorageProviderServer) connected as its host connects it: the licence check
    /// refuses (nothing answers on the licence server port), the master broker is a distributor on a free port,
    /// the internal broker is the distributor program, one storage slave process (with its cleanup process)
    /// runs for the one analytics-file storage. The tests start behind the licence check: they call the
    /// function services the server created, as its service handler calls them with a valid licence.
    /// </summary>
    public sealed class ServiceFixture : IAsyncLifetime
    {
        public const string MainTopic = "Test/";
        public readonly int Port = MqttBroker.FreePort();
        public readonly Guid ProviderGuid = Guid.NewGuid();
        TcIoTServer broker;

        public AnalyticsStorageProviderServer Server { get; private set; }

        public Guid Storage { get; private set; }

        public async Task InitializeAsync()
        {
            broker = new TcIoTServer("127.0.0.1", Port);
            await broker.Start(false);
            var master = new ASPMqttConnectionSettings("master", new ConnectionSettings { Broker = "127.0.0.1", BrokerPort = Port }) { IsMaster = true };
            Assert.True(master.Save());
            Assert.True(new ASPConnParamSettings { Internal_Port = MqttBroker.FreePort() }.Save());
            // the storages other tests left behind would get slave processes too
            if (Directory.Exists(SlaveSettings.StorageFolderPath))
                Array.ForEach(Directory.GetFiles(SlaveSettings.StorageFolderPath), File.Delete);
            // data files of one second: a cleanup deletes whole files
            Storage = Slave.SlaveProcesses.NewStorage(maxDuration: 1);

            Server = new AnalyticsStorageProviderServer(new AnalyticsStorageProviderSettings(MainTopic, ProviderGuid, "TcAnalyticsStorageProvider", "Test",
                false, Storage, master.BrokerGuid, ProviderSetting.DebugLogmodes.OnlyMessages));
            Assert.True(await Server.Connect().WaitAsync(TimeSpan.FromSeconds(60)));
            Assert.False(Server.ValidLicense);
        }

        public async Task DisposeAsync()
        {
            await Server.Disconnect().WaitAsync(TimeSpan.FromSeconds(90));
            await broker.Stop();
        }

        /// <summary>What the server created in Connect (a private field).</summary>
        public T Get<T>(string field) => Get<T>(Server, field);

        public static T Get<T>(AnalyticsStorageProviderServer server, string field) => (T)typeof(AnalyticsStorageProviderServer).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(server)!;

        /// <summary>A function service of the server handles a command, as with a valid licence.</summary>
        public Task Execute(string service, byte[] data)
        {
            object function = Get<object>(service);
            return (Task)function.GetType().GetMethod("Execute")!.Invoke(function, new object[] { data })!;
        }

        public TcIoTCommunication_MQTT Mqtt() => new(new ConnectionSettings { Broker = "127.0.0.1", BrokerPort = Port });

        public static async Task<T> Until<T>(Func<T> found, int seconds = 30)
        {
            for (var until = DateTime.UtcNow.AddSeconds(seconds); DateTime.UtcNow < until; await Task.Delay(200))
                if (found() is T value && !value.Equals(default(T)))
                    return value;
            throw new TimeoutException();
        }
    }
}
