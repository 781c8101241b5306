// Stand-in for the maker's native measurement core (TcMeasurementCore, not served): the data stream an MQTT handler
// object reads. The stand-in runs no kernel, but while the handler is in Op it follows the handler's stream on its
// broker with the project's own binary stream client (039 over 038), so the handler's stream status tells whether
// data arrives.
using System;
using System.Threading;
using TwinCAT.IoT.Communication.Client;
using TwinCAT.IoT.MQTT;
using TwinCAT.Measurement.Server.Client;

namespace TcMeasurementCore
{
    internal sealed class StreamWatch : IDisposable
    {
        // stream states of StreamStatus.State: none, waiting for data, active (data within the window)
        internal const uint StateNone = 0;
        internal const uint StateWaiting = 1;
        internal const uint StateActive = 2;

        // as the storage's recordings judge a live stream: no data for 5 s is no data
        private static readonly TimeSpan DataWindow = TimeSpan.FromSeconds(5);

        private readonly TcIoTCommunication_MQTT _broker;
        private readonly TcIoTBinaryStreamClient _client;
        private long _lastData;

        public StreamWatch(Mqtt config)
        {
            _broker = new TcIoTCommunication_MQTT(new ConnectionSettings { Broker = config.Host, BrokerPort = (int)config.TcpPort, UserID = config.UserName, Password = config.UserPwd });
            _client = new TcIoTBinaryStreamClient { MainTopic = config.Topic };
            _client.Data_Bin_Receive += (_, _) => Interlocked.Exchange(ref _lastData, DateTime.UtcNow.Ticks);
            _client.Init(_broker);
            _client.AddDataNotification();
        }

        public uint State => !_client.Connected ? StateNone
            : DateTime.UtcNow.Ticks - Interlocked.Read(ref _lastData) < DataWindow.Ticks ? StateActive : StateWaiting;

        public void Dispose()
        {
            _client.Dispose();
            _broker.Dispose();
        }
    }
}
