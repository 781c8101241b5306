/*
 * Starts a local distributor server on a free port around each test and checks that a binary
 * stream published by one client reaches a second client on the same main topic. The publisher
 * sends its device description, stream description and symbol info before the subscriber exists,
 * and the assertions right after the subscriber's Init expect all three to be known by then. Data
 * then goes from the publisher's SendStreamData through the broker to the subscriber's
 * Data_Bin_Receive event, into a completion source, and is decoded and compared with the shared
 * StreamTests helpers.
 */
using TF3520.Tests.Mqtt;
using TwinCAT.Analytics.StorageProvider.Distributor;
using TwinCAT.IoT.Communication;
using TwinCAT.IoT.Communication.Client;
using TwinCAT.IoT.Communication.PayLoad;
using TwinCAT.IoT.Communication.Stream;
using TwinCAT.IoT.MQTT;
using Xunit;

namespace TF3520.Tests.Streams
{
    /// <summary>039 TcIoTBinaryStreamClient publishing and receiving a live stream over the distributor's broker.</summary>
    public class StreamClientTests : IAsyncLifetime
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so each test gets its own port and its own
        /// server.
        /// </summary>
        readonly int port = MqttBroker.FreePort();
        TcIoTServer server;

        public async Task InitializeAsync()
        {
            server = new TcIoTServer("127.0.0.1", port);
            await server.Start(false);
        }

        /// <summary>
        /// Runs after every test, whether it passed or failed, so the server never outlives its
        /// test.
        /// </summary>
        public Task DisposeAsync() => server.Stop();

        /// <summary>
        /// Each call makes a new connection object to the local server, so the publisher and the
        /// subscriber connect separately.
        /// </summary>
        TcIoTCommunication_MQTT Broker() => new TcIoTCommunication_MQTT(new ConnectionSettings { Broker = "127.0.0.1", BrokerPort = port });

        [Fact]
        public async Task LiveStreamReachesASubscriber()
        {
            byte[] symbolInfo = StreamTests.MachineSymbols(out Guid layout);
            using var symbols = new TcIoTSymbolStream(symbolInfo, separateTypeSystemInstance: true);
            TcIoTSymbol machine = symbols.Symbols[0];

            using var publisherBroker = Broker();
            using var publisher = new TcIoTBinaryStreamClient { MainTopic = "Plant/Logger" };
            publisher.Init(publisherBroker);
            // Each send returns 0 on success; a nonzero code fails the test at the step that went
            // wrong.
            Assert.Equal(0, publisher.SendDeviceDescription("Line 1", new Version(1, 2), online: true));
            Assert.Equal(0, publisher.SendStreamDescription(new TcIoTStream_Desc { Layout = layout, CycleTime = StreamTests.CycleTime, DataSize = 15 }));
            Assert.Equal(0, publisher.SendStreamSymbolInfo(symbolInfo));

            using var subscriberBroker = Broker();
            using var subscriber = new TcIoTBinaryStreamClient { MainTopic = "Plant/Logger", Timeout = TimeSpan.FromSeconds(10) };
            subscriber.Init(subscriberBroker);
            Assert.Equal(("Line 1", true), (subscriber.DeviceDescription.Name, subscriber.DeviceDescription.Online));
            Assert.Equal(layout, subscriber.Description.Layout);
            Assert.Equal(layout, subscriber.SymbolInfo.SymbolStream.Header.Hash);

            // Continuations run asynchronously, so the awaiting test does not resume on the thread
            // that raises the event; TrySetResult keeps only the first data event.
            var received = new TaskCompletionSource<TcIoTBinaryDataEventArgs>(TaskCreationOptions.RunContinuationsAsynchronously);
            subscriber.Data_Bin_Receive += (s, e) => received.TrySetResult(e);
            // The handler is attached before notifications are turned on, so a sample that arrives
            // right after subscribing already has a listener.
            subscriber.AddDataNotification();
            // The data topic is the main topic with "/Bin/Tx/Data" appended.
            Assert.Equal("Plant/Logger/Bin/Tx/Data", subscriber.DataTopic);
            Assert.Equal(0, publisher.SendStreamData(StreamTests.StreamBytes(machine, layout, out _)));

            // Waits at most ten seconds; if no data arrives, WaitAsync throws a TimeoutException
            // and the test fails.
            var data = await received.Task.WaitAsync(TimeSpan.FromSeconds(10));
            // The samples have to be decoded before StreamSamples is read.
            data.Stream.Data.ReadStreamSamples();
            StreamTests.AssertSamples(data.Stream.Data.StreamSamples.Cast<TcIoTBinaryStreamSample>(),
                subscriber.SymbolInfo.Symbols.FindSymbol("MAIN.stMachine"));
        }
    }
}
