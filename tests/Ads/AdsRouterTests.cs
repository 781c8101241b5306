/*
 * Checks the ADS client, a symbolic server, the router configuration reader, the UDP discovery
 * marshaling and two I/O and locking helpers, with all tests sharing one AdsRouterFixture. Most
 * tests start a ValueServer, connect an AdsClient to the port it got, and work on its "Value"
 * symbol through a variable handle: a write and read back, or a device notification whose samples
 * are collected or counted. Every awaited request is bounded by Wait, so a target that never
 * answers fails the test instead of stalling the run. The remaining tests parse configuration XML,
 * marshal discovery packets, or call AsyncLock and the stream reader directly.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using TwinCAT.Ads;
using TwinCAT.Ads.Configuration;
using TwinCAT.Ads.Native;
using TwinCAT.Ads.Sampling;
using TwinCAT.Ads.Server;
using TwinCAT.Ads.Server.TypeSystem;
using TwinCAT.Ads.TypeSystem;
using TwinCAT.TypeSystem;
using Xunit;

namespace TF3520.Tests.Ads
{
    /// <summary>
    /// xUnit creates the collection's fixture once and does not run tests of one collection in
    /// parallel, so servers and clients of different tests do not meet on the router at the same
    /// time.
    /// </summary>
    [Collection(AdsRouterFixture.Collection)]
    public class AdsRouterTests
    {
        /// <summary>
        /// A hang shows up as a TimeoutException from WaitAsync, SpinUntil or Task.Wait after 10
        /// seconds.
        /// </summary>
        private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);
        private readonly AdsRouterFixture _fixture;

        public AdsRouterTests(AdsRouterFixture fixture)
        {
            _fixture = fixture;
        }

        /// <summary>A symbolic server with one DINT symbol "Value", checking its notifications every 20 ms.</summary>
        private sealed class ValueServer : AdsSymbolicServer
        {
            /// <summary>
            /// Keyed by the ISymbol object; OnCreateSymbols seeds "Value" with 0, so the indexer in
            /// OnReadRawValue finds it instead of throwing KeyNotFoundException.
            /// </summary>
            private readonly Dictionary<ISymbol, object?> _values = new();
            private readonly SymbolicAnyTypeMarshaler _marshaler = new(StringMarshaler.DefaultEncoding);

            /// <summary>
            /// The tests connect to ServerPort after ConnectServer rather than to the value passed
            /// here.
            /// </summary>
            public ValueServer() : base(0, "TestServer")
            {
            }

            protected override void OnCreateSymbols()
            {
                var dint = new PrimitiveType("DINT", typeof(int));
                var area = new DataArea("Data", 0x4020, 0, 1024);
                symbolFactory.AddType(dint).AddDataArea(area).AddSymbol("Value", dint, area);
                // Runs after AddSymbol because Symbols["Value"] must return the symbol just
                // registered; that instance is the key every override uses.
                _values[Symbols["Value"]] = 0;
                // The 20 ms tick sets how often the server checks notifications, which the cyclic
                // tests' expected counts depend on.
                notificationTrigger.Add(new BaseTickTrigger(TimeSpan.FromMilliseconds(20)));
            }

            /// <summary>
            /// A TryMarshal failure, such as a span too small for the 4 DINT bytes, is reported as
            /// DeviceInvalidSize.
            /// </summary>
            protected override AdsErrorCode OnReadRawValue(ISymbol symbol, Span<byte> span)
                => _marshaler.TryMarshal(symbol, _values[symbol], span, out _) ? AdsErrorCode.NoError : AdsErrorCode.DeviceInvalidSize;

            protected override AdsErrorCode OnWriteRawValue(ISymbol symbol, ReadOnlySpan<byte> span)
            {
                // The decoded value goes through the base SetValue, the same call the tests use to
                // change the value from the server side.
                _marshaler.Unmarshal(symbol, span, null, out var value);
                return SetValue(symbol, value);
            }

            protected override AdsErrorCode OnSetValue(ISymbol symbol, object? value, out bool valueChanged)
            {
                // Uses object Equals on the boxed values: setting 42 over a stored 42 gives false,
                // 42 over 1234 gives true.
                valueChanged = !Equals(_values[symbol], value);
                _values[symbol] = value;
                return AdsErrorCode.NoError;
            }

            /// <summary>
            /// An unknown symbol returns DeviceSymbolNotFound instead of throwing.
            /// </summary>
            protected override AdsErrorCode OnGetValue(ISymbol symbol, out object? value) => _values.TryGetValue(symbol, out value) ? AdsErrorCode.NoError : AdsErrorCode.DeviceSymbolNotFound;
        }

        [Fact]
        public void Request_to_an_unregistered_port_ends_in_the_routers_error()
        {
            using var client = new AdsClient();
            // No server is registered on port 777, so the router answers; TryReadState returns
            // that error code instead of throwing.
            client.Connect(777);

            var error = client.TryReadState(out _);

            Assert.Equal(AdsErrorCode.TargetPortNotFound, error);
        }

        [Fact]
        public async Task Symbolic_server_value_is_read_written_and_notified()
        {
            using var server = new ValueServer();
            server.ConnectServer();
            using var client = new AdsClient();
            client.Connect(server.ServerPort);

            var handle = await client.CreateVariableHandleAsync("Value", CancellationToken.None).WaitAsync(Wait);
            Assert.Equal(AdsErrorCode.NoError, handle.ErrorCode);
            var data = new byte[4];
            BinaryPrimitives.WriteInt32LittleEndian(data, 1234);
            Assert.Equal(AdsErrorCode.NoError, (await client.WriteAsync(handle.Handle, data, CancellationToken.None).WaitAsync(Wait)).ErrorCode);
            var read = new byte[4];
            Assert.Equal(AdsErrorCode.NoError, (await client.ReadAsync(handle.Handle, read, CancellationToken.None).WaitAsync(Wait)).ErrorCode);
            Assert.Equal(1234, BinaryPrimitives.ReadInt32LittleEndian(read));

            // Notifications arrive on another thread than the test, so the list is locked both
            // when adding and when asserting.
            var samples = new List<int>();
            // RunContinuationsAsynchronously keeps the awaiting test from running inside the
            // handler while it holds the samples lock.
            var changed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            client.AdsNotification += (_, e) =>
            {
                lock (samples)
                {
                    samples.Add(BinaryPrimitives.ReadInt32LittleEndian(e.Data.Span));
                    // Completes on 42 instead of on the first sample, because the OnChange
                    // notification first reports the current 1234 and only later the 42 set below.
                    if (samples.Contains(42))
                    {
                        changed.TrySetResult();
                    }
                }
            };
            var notification = await client.AddDeviceNotificationAsync(0xF005, handle.Handle, 4, new NotificationSettings(AdsTransMode.OnChange, 0, 0), null, CancellationToken.None).WaitAsync(Wait);
            Assert.Equal(AdsErrorCode.NoError, notification.ErrorCode);
            // A server-side change, picked up at the next 20 ms check.
            Assert.Equal(AdsErrorCode.NoError, server.SetValue("Value", 42));
            await changed.Task.WaitAsync(Wait);

            lock (samples)
            {
                Assert.Equal(new[] { 1234, 42 }, samples);
            }
        }

        [Fact]
        public async Task Cyclic_notification_keeps_its_cycle_time()
        {
            using var server = new ValueServer();
            server.ConnectServer();
            using var client = new AdsClient();
            client.Connect(server.ServerPort);
            var count = 0;
            client.AdsNotification += (_, _) => Interlocked.Increment(ref count);

            var handle = await client.CreateVariableHandleAsync("Value", CancellationToken.None).WaitAsync(Wait);
            // A 200 ms cycle over the 2 s delay gives about 2000 / 200 = 10 notifications; the
            // range 7..12 allows for the 20 ms check granularity and the first sample sent on
            // registration.
            var notification = await client.AddDeviceNotificationAsync(0xF005, handle.Handle, 4, new NotificationSettings(AdsTransMode.Cyclic, 200, 0), null, CancellationToken.None).WaitAsync(Wait);
            Assert.Equal(AdsErrorCode.NoError, notification.ErrorCode);
            await Task.Delay(TimeSpan.FromSeconds(2));
            await client.DeleteDeviceNotificationAsync(notification.Handle, CancellationToken.None).WaitAsync(Wait);

            Assert.InRange(count, 7, 12);
        }

        [Fact]
        public void Sampling_stopped_by_its_condition_leaves_the_connection_free()
        {
            using var server = new ValueServer();
            server.ConnectServer();
            // Default settings: 5 s timeout and fail fast.
            using var session = new AdsSession(new AmsAddress(AmsNetId.Local, server.ServerPort), SessionSettings.Default);
            var connection = (AdsConnection)session.Connect();
            using var manager = new ValueSamplingManager();
            manager.StartSampling(connection, "Value", 10, new NotificationSettings(AdsTransMode.OnChange, 0, 0), stopCondition: s => (int)s.Value == 1);

            Assert.Equal(AdsErrorCode.NoError, server.SetValue("Value", 1));
            // SpinUntil returns false after Wait, which fails the assert instead of blocking.
            Assert.True(SpinWait.SpinUntil(() => manager.StoppedByCondition, Wait));
            var watch = Stopwatch.StartNew();

            // The next request on the same connection must answer within 1 s, well under the
            // session's 5 s timeout, so a request that waited for a timeout falls out of the
            // range. .Result blocks this thread until it does.
            Assert.Equal(AdsErrorCode.NoError, connection.CreateVariableHandleAsync("Value", CancellationToken.None).Result.ErrorCode);
            Assert.InRange(watch.ElapsedMilliseconds, 0, 1000);
        }

        [Fact]
        public async Task Two_cyclic_notifications_of_one_client_are_both_sent()
        {
            using var server = new ValueServer();
            server.ConnectServer();
            using var client = new AdsClient();
            client.Connect(server.ServerPort);
            // Counts are kept per notification handle, so the two registrations are told apart.
            var counts = new ConcurrentDictionary<uint, int>();
            client.AdsNotification += (_, e) => counts.AddOrUpdate(e.Handle, 1, (_, c) => c + 1);

            // both cycles are shorter than the server's 20 ms check, so both are due at every check
            var handle = await client.CreateVariableHandleAsync("Value", CancellationToken.None).WaitAsync(Wait);
            var first = await client.AddDeviceNotificationAsync(0xF005, handle.Handle, 4, new NotificationSettings(AdsTransMode.Cyclic, 10, 0), null, CancellationToken.None).WaitAsync(Wait);
            var second = await client.AddDeviceNotificationAsync(0xF005, handle.Handle, 4, new NotificationSettings(AdsTransMode.Cyclic, 15, 0), null, CancellationToken.None).WaitAsync(Wait);
            Assert.Equal((AdsErrorCode.NoError, AdsErrorCode.NoError), (first.ErrorCode, second.ErrorCode));
            // Drops samples that arrived while the second notification was being added, so both
            // counts cover the same second.
            counts.Clear();
            await Task.Delay(TimeSpan.FromSeconds(1));
            await client.DeleteDeviceNotificationAsync(first.Handle, CancellationToken.None).WaitAsync(Wait);
            await client.DeleteDeviceNotificationAsync(second.Handle, CancellationToken.None).WaitAsync(Wait);

            // At a 20 ms check both are due about 1000 / 20 = 50 times, so 10 is a loose floor;
            // the message lists the counts when it fails.
            Assert.True(counts.GetValueOrDefault(first.Handle) >= 10 && counts.GetValueOrDefault(second.Handle) >= 10, string.Join(", ", counts));
        }

        [Fact]
        public async Task Extending_buffer_read_write_returns_only_the_bytes_read()
        {
            // a sum read of the device count: its error code and the two-byte count, 6 bytes into the 4096-byte buffer
            using var ioServer = new AdsRouterHost.IOServer(new List<AdsRouterHost.IOServerDevice>(), null);
            ioServer.ConnectServer();
            using var client = new AdsClient();
            client.Connect(ioServer.ServerPort);
            // One sub-read in the layout SumRead writes: index group, index offset and length as
            // three little-endian UInt32.
            var subRead = new byte[12];
            BinaryPrimitives.WriteUInt32LittleEndian(subRead, 0x5000);
            BinaryPrimitives.WriteUInt32LittleEndian(subRead.AsSpan(4), 1);
            BinaryPrimitives.WriteUInt32LittleEndian(subRead.AsSpan(8), 2);

            // 0xF080 is SumRead.SumReadIndexGroup and the index offset 1 is the number of
            // sub-reads.
            var read = await client.RepeatedExtendingBufferReadWriteAsync(0xF080, 1, subRead, CancellationToken.None).WaitAsync(Wait);
            var readSync = client.RepeatedExtendingBufferReadWrite(0xF080, 1, subRead);

            // 6 is SumRead's read length for one entry, 1 * 4 error bytes + 2 data bytes; both the
            // async and the sync call must trim their data to it.
            Assert.Equal((AdsErrorCode.NoError, 6), (read.ErrorCode, read.Data.Length));
            Assert.Equal((AdsErrorCode.NoError, 6), (readSync.ErrorCode, readSync.Data.Length));
        }

        [Fact]
        public void Password_pre_shared_keys_of_routes_and_brokers_are_read()
        {
            // One route with a TLS pre-shared key and one MQTT broker with a pre-shared key.
            var config = new RouterConfig(XDocument.Parse(
                "<TcConfig><RemoteConnections>" +
                "<Route><Name>PLC</Name><Address>10.0.0.2</Address><NetId>10.0.0.2.1.1</NetId><Tls><Psk><Identity>plc</Identity><Pwd IdentityCaseSensitive=\"true\">secret</Pwd></Psk></Tls></Route>" +
                "<Mqtt><Address Port=\"8883\">10.0.0.3</Address><Topic>VirtualAmsNetwork1</Topic><Psk><Identity>broker</Identity><Pwd>secret2</Pwd></Psk></Mqtt>" +
                "</RemoteConnections></TcConfig>"));

            var route = config.RemoteConnections!.Single();
            // IdentityCaseSensitive comes from the attribute on the Pwd element, not from the
            // Identity element.
            Assert.Equal(("plc", "secret", true), (route.Psk?.Identity, route.Psk?.Password, route.Psk?.IdentityCaseSensitive));
            var broker = config.Mqtt!.Single();
            // The broker has no explicit security setting in the XML; a Psk element is expected to
            // make it report SecurityType.PSK.
            Assert.Equal((SecurityType.PSK, "broker", "secret2"), (broker.Security, broker.Psk?.Identity, broker.Psk?.Password));
        }

        [Fact]
        public async Task Symbolic_server_rejects_unknown_symbols_and_handles()
        {
            using var server = new ValueServer();
            server.ConnectServer();
            using var client = new AdsClient();
            client.Connect(server.ServerPort);

            var handle = await client.CreateVariableHandleAsync("Missing", CancellationToken.None).WaitAsync(Wait);
            // 0x7777 was never returned by CreateVariableHandle, so reading it must fail the same
            // way as the unknown name.
            var read = await client.ReadAsync(0x7777u, new byte[4], CancellationToken.None).WaitAsync(Wait);

            Assert.Equal(AdsErrorCode.DeviceSymbolNotFound, handle.ErrorCode);
            Assert.Equal(AdsErrorCode.DeviceSymbolNotFound, read.ErrorCode);
        }

        [Fact]
        public async Task Device_discovery_that_nobody_answers_ends_in_an_error()
        {
            // the discovery goes to a socket that never answers; the system service gives up after 8 s
            using var silent = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            var info = new UdpDiscoveryInfo(Environment.TickCount, UdpDiscoveryServiceID.ServerInfo, false, new AmsAddress(AmsNetId.Local, AmsPort.SystemService), new List<UdpDiscoveryTag>(), 0x7114_6603);
            // The silent client was bound to port 0, so the OS picked a free port; it is read back
            // from LocalEndPoint.
            var request = new UdpDiscoveryRequest(IPAddress.Loopback, ((IPEndPoint)silent.Client.LocalEndPoint!).Port, info);
            var data = new byte[UdpDiscoveryRequestMarshaler.MarshalSize(request)];
            UdpDiscoveryRequestMarshaler.Marshal(request, data);
            // 30 s is above the service's 8 s give-up, so the service's own DeviceAborted arrives
            // before the client times out; WaitAsync bounds the whole call at 20 s.
            using var client = new AdsClient { Timeout = 30000 };
            client.Connect((int)AmsPort.SystemService);

            var result = await client.ReadWriteAsync(141, 0, new byte[1024], data, CancellationToken.None).WaitAsync(TimeSpan.FromSeconds(20));

            Assert.Equal(AdsErrorCode.DeviceAborted, result.ErrorCode);
        }

        [Fact]
        public void Discovery_request_to_an_IPv6_address_marshals_and_reads_back()
        {
            var info = new UdpDiscoveryInfo(1, UdpDiscoveryServiceID.ServerInfo, false, new AmsAddress(AmsNetId.Local, AmsPort.SystemService), new List<UdpDiscoveryTag>(), 0x7114_6603);
            var request = new UdpDiscoveryRequest(IPAddress.IPv6Loopback, 48899, info);
            // The buffer is sized by MarshalSize of the same request, so it fits the 16-byte IPv6
            // address as well as an IPv4 one.
            var data = new byte[UdpDiscoveryRequestMarshaler.MarshalSize(request)];
            UdpDiscoveryRequestMarshaler.Marshal(request, data);
            UdpDiscoveryRequestMarshaler.Unmarshal(data, out var read);
            // The round trip must bring back the IPv6 address unchanged.
            Assert.Equal(IPAddress.IPv6Loopback, read.OutAddress);
        }

        [Fact]
        public void Discovery_reply_with_an_empty_TwinCAT_version_tag_shows_version_0_0()
        {
            // A version tag with no bytes, which the reader must accept instead of reading past
            // its end.
            var tags = new List<UdpDiscoveryTag> { new UdpDiscoveryTag(UdpDiscoveryTagID.TcVersion, Array.Empty<byte>()) };
            var reply = new UdpDiscoveryInfo(1, UdpDiscoveryServiceID.ServerInfo, true, new AmsAddress(AmsNetId.Local, AmsPort.SystemService), tags, 0x7114_6603);
            var os = new TwinCAT.RTOperatingSystem(reply.GetTagTargetOsValue(), reply.GetTagTcVersionValue());
            // The missing version is expected to format as 0.0.
            Assert.Equal("Privalix TwinCAT 0.0", os.ToString("tx", null));
        }

        [Fact]
        public void Reading_exact_bytes_from_a_stream_that_ends_early_returns_what_it_got()
        {
            // the opposite side closed after two of the four bytes
            var read = Task.Run(() => TwinCAT.Ads.Internal.NetworkStreamExtension.ReadExactBytes(new System.IO.MemoryStream(new byte[] { 1, 2 }), new byte[4], 0, 4, "test", null, CancellationToken.None));
            Assert.True(read.Wait(Wait));
            // The result is the count of bytes actually read, 2 of the 4 asked for.
            Assert.Equal(2, read.Result);
        }

        [Fact]
        public void Lock_that_timed_out_leaves_the_holders_lock_held_when_disposed()
        {
            var sync = new AsyncLock();
            // The lock is taken on another task, and its token stays alive until held.Dispose
            // below.
            IDisposable held = Task.Run(() => sync.Lock()).Result;
            // With the lock held, a 50 ms attempt times out and returns acquired false.
            var (attempt, acquired) = sync.Lock(50);
            Assert.False(acquired);
            // Disposing the failed attempt must not release the holder's lock: the next 50 ms
            // attempt still fails.
            attempt.Dispose();
            Assert.False(sync.Lock(50).Item2);
            // Only the holder's dispose frees the lock, after which a 50 ms attempt succeeds.
            held.Dispose();
            Assert.True(sync.Lock(50).Item2);
        }
    }
}
