/*
 * Runs TcIoTCommunication_MQTT against a TcIoTServer broker on a free loopback port with one user.
 * Through IAsyncLifetime, xUnit starts the broker before each test and stops it after, because
 * every test gets a new class instance. The tests cover a publish and receive round trip on a
 * wildcard subscription, a reconnect after a failed connect that must deliver each message once,
 * and a refused wrong password. The client calls return 0 on success.
 */
using System;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using TwinCAT.Analytics.StorageProvider.Distributor;
using TwinCAT.IoT.MQTT;
using Xunit;

namespace TF3520.Tests.Mqtt
{
    /// <summary>038 TcIoTCommunication_MQTT against the distributor's broker (005 TcIoTServer).</summary>
    public class MqttCommunicationTests : IAsyncLifetime
    {
        /// <summary>
        /// FreePort only reports a port that was free when it was probed. The broker binds it
        /// later, in InitializeAsync.
        /// </summary>
        readonly int port = MqttBroker.FreePort();
        TcIoTServer server;

        public async Task InitializeAsync()
        {
            server = new TcIoTServer("127.0.0.1", port);
            server.AddUser("u", "p");
            await server.Start(false);
        }

        public Task DisposeAsync() => server.Stop();

        TcIoTCommunication_MQTT Create(string password) =>
            new TcIoTCommunication_MQTT(new ConnectionSettings { Broker = "127.0.0.1", BrokerPort = port, UserID = "u", Password = password });

        [Fact]
        public async Task SubscribesPublishesAndReceives()
        {
            using var com = Create("p");
            // RunContinuationsAsynchronously keeps the awaiting test from resuming inline inside
            // the client's event handler. TrySetResult ignores any later messages.
            var received = new TaskCompletionSource<(string, byte[])>(TaskCreationOptions.RunContinuationsAsynchronously);
            com.NotificationReceived += (s, e) => received.TrySetResult((e.Notification, e.Data));

            Assert.Equal(0, await com.ConnectAsync());
            // The + wildcard matches one topic level, so the subscription catches the
            // "test/1/data" published next.
            Assert.Equal(0, await com.AddNotificationAsync("test/+/data"));
            Assert.Equal(0, await com.SendDataAsync("test/1/data", Encoding.UTF8.GetBytes("payload")));

            // WaitAsync bounds the wait at 10 s, so a lost message fails the test instead of
            // hanging it.
            var (topic, data) = await received.Task.WaitAsync(TimeSpan.FromSeconds(10));
            Assert.Equal("test/1/data", topic);
            Assert.Equal("payload", Encoding.UTF8.GetString(data));
            await com.DisconnectAsync();
        }

        [Fact]
        public async Task ConnectAfterAFailedConnectDeliversEachMessageOnce()
        {
            int otherPort = MqttBroker.FreePort();
            using var com = new TcIoTCommunication_MQTT(new ConnectionSettings { Broker = "127.0.0.1", BrokerPort = otherPort, UserID = "u", Password = "p" });
            // no broker on that port yet: the connect fails and the client is kept for the next one
            Assert.NotEqual(0, await com.ConnectAsync());
            var broker = new TcIoTServer("127.0.0.1", otherPort);
            broker.AddUser("u", "p");
            await broker.Start(false);
            try
            {
                int count = 0;
                com.NotificationReceived += (s, e) => Interlocked.Increment(ref count);
                Assert.Equal(0, await com.ConnectAsync());
                Assert.Equal(0, await com.AddNotificationAsync("test/+/data"));
                Assert.Equal(0, await com.SendDataAsync("test/1/data", Encoding.UTF8.GetBytes("payload")));

                Assert.True(SpinWait.SpinUntil(() => Volatile.Read(ref count) > 0, TimeSpan.FromSeconds(10)));
                // After the first delivery, the 500 ms pause gives a repeated delivery time to
                // arrive, so the following check can see a count above 1.
                await Task.Delay(500);
                Assert.Equal(1, Volatile.Read(ref count));
                await com.DisconnectAsync();
            }
            finally
            {
                // The extra broker is stopped in finally, so it does not keep running when an
                // assertion fails.
                await broker.Stop();
            }
        }

        [Fact]
        public async Task WrongPasswordIsRefused()
        {
            using var com = Create("wrong");
            Assert.NotEqual(0, await com.ConnectAsync());
            Assert.False(com.Connected);
        }
    }
}
