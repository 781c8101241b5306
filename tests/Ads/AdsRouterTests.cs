using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using TwinCAT.Ads;
using TwinCAT.Ads.Server;
using TwinCAT.Ads.Server.TypeSystem;
using TwinCAT.Ads.TypeSystem;
using TwinCAT.TypeSystem;
using Xunit;

namespace TF3520.Tests.Ads
{
    [Collection(AdsRouterFixture.Collection)]
    public class AdsRouterTests
    {
        private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);
        private readonly AdsRouterFixture _fixture;

        public AdsRouterTests(AdsRouterFixture fixture)
        {
            _fixture = fixture;
        }

        /// <summary>A symbolic server with one DINT symbol "Value".</summary>
        private sealed class ValueServer : AdsSymbolicServer
        {
            private readonly Dictionary<ISymbol, object?> _values = new();
            private readonly SymbolicAnyTypeMarshaler _marshaler = new(StringMarshaler.DefaultEncoding);

            public ValueServer() : base(0, "TestServer")
            {
            }

            protected override void OnCreateSymbols()
            {
                var dint = new PrimitiveType("DINT", typeof(int));
                var area = new DataArea("Data", 0x4020, 0, 1024);
                symbolFactory.AddType(dint).AddDataArea(area).AddSymbol("Value", dint, area);
                _values[Symbols["Value"]] = 0;
            }

            protected override AdsErrorCode OnReadRawValue(ISymbol symbol, Span<byte> span)
                => _marshaler.TryMarshal(symbol, _values[symbol], span, out _) ? AdsErrorCode.NoError : AdsErrorCode.DeviceInvalidSize;

            protected override AdsErrorCode OnWriteRawValue(ISymbol symbol, ReadOnlySpan<byte> span)
            {
                _marshaler.Unmarshal(symbol, span, null, out var value);
                return SetValue(symbol, value);
            }

            protected override AdsErrorCode OnSetValue(ISymbol symbol, object? value, out bool valueChanged)
            {
                valueChanged = !Equals(_values[symbol], value);
                _values[symbol] = value;
                return AdsErrorCode.NoError;
            }

            protected override AdsErrorCode OnGetValue(ISymbol symbol, out object? value) => _values.TryGetValue(symbol, out value) ? AdsErrorCode.NoError : AdsErrorCode.DeviceSymbolNotFound;
        }

        [Fact]
        public void Request_to_an_unregistered_port_ends_in_the_routers_error()
        {
            using var client = new AdsClient();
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

            var samples = new List<int>();
            var changed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            client.AdsNotification += (_, e) =>
            {
                lock (samples)
                {
                    samples.Add(BinaryPrimitives.ReadInt32LittleEndian(e.Data.Span));
                    if (samples.Contains(42))
                    {
                        changed.TrySetResult();
                    }
                }
            };
            var notification = await client.AddDeviceNotificationAsync(0xF005, handle.Handle, 4, new NotificationSettings(AdsTransMode.OnChange, 0, 0), null, CancellationToken.None).WaitAsync(Wait);
            Assert.Equal(AdsErrorCode.NoError, notification.ErrorCode);
            Assert.Equal(AdsErrorCode.NoError, server.SetValue("Value", 42));
            await changed.Task.WaitAsync(Wait);

            lock (samples)
            {
                Assert.Equal(new[] { 1234, 42 }, samples);
            }
        }

        [Fact]
        public async Task Symbolic_server_rejects_unknown_symbols_and_handles()
        {
            using var server = new ValueServer();
            server.ConnectServer();
            using var client = new AdsClient();
            client.Connect(server.ServerPort);

            var handle = await client.CreateVariableHandleAsync("Missing", CancellationToken.None).WaitAsync(Wait);
            var read = await client.ReadAsync(0x7777u, new byte[4], CancellationToken.None).WaitAsync(Wait);

            Assert.Equal(AdsErrorCode.DeviceSymbolNotFound, handle.ErrorCode);
            Assert.Equal(AdsErrorCode.DeviceSymbolNotFound, read.ErrorCode);
        }
    }
}
