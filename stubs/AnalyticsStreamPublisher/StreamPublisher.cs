// Stand-in for a controller publishing an analytics stream (a device, not rebuilt here): one stream of the
// structure "MAIN.stMachine" (Running, Count, Total, Speed) under a main topic, written with the project's own
// symbol factory, sample and stream writers (039) and sent with its binary stream client over MQTT (038).
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using TwinCAT.IoT.Communication;
using TwinCAT.IoT.Communication.Client;
using TwinCAT.IoT.Communication.PayLoad;
using TwinCAT.IoT.Communication.Stream;
using TwinCAT.IoT.MQTT;
using CompressionMethod = TwinCAT.IoT.Communication.Stream.TcIoTBinaryStreamHeader.AnalyticsCompressionMethod;
using HeaderFlags = TwinCAT.IoT.Communication.Stream.TcIoTBinaryStreamHeader.AnalyticsStreamHeaderFlags;

namespace AnalyticsStreamPublisher
{
    /// <summary>
    /// Publishes the retained device description (online), stream description and symbol description, then the
    /// samples in messages of <see cref="SamplesPerMessage"/>, one cycle (10 ms) apart. The values of sample n
    /// are <see cref="Values"/>(n), so a reader can check every sample it gets back.
    /// </summary>
    public sealed class StreamPublisher : IDisposable
    {
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        struct Machine
        {
            public bool Running;
            public short Count;
            public int Total;
            public double Speed;
        }

        public const string SymbolName = "MAIN.stMachine";
        public const uint CycleTime = 100_000; // 10 ms in 100 ns ticks
        public const int SamplesPerMessage = 10;

        readonly TcIoTCommunication_MQTT broker;
        readonly TcIoTBinaryStreamClient client;
        readonly TcIoTSymbolStream symbols;
        readonly TcIoTSymbol machine;

        public StreamPublisher(string host, int port, string mainTopic)
            : this(new ConnectionSettings { Broker = host, BrokerPort = port }, mainTopic)
        {
        }

        /// <summary>Publishes to a broker that wants a user (the settings name it).</summary>
        public StreamPublisher(ConnectionSettings brokerSettings, string mainTopic)
        {
            using (var factory = new TcIoTSymbolFactory(null, separateTypeSystemInstance: true))
            {
                factory.AddNewStructSymbol<Machine>(SymbolName);
                SymbolInfo = factory.GetRawBytes(out Guid layout);
                Layout = layout;
            }
            symbols = new TcIoTSymbolStream(SymbolInfo, separateTypeSystemInstance: true);
            machine = symbols.Symbols[0];
            broker = new TcIoTCommunication_MQTT(brokerSettings);
            client = new TcIoTBinaryStreamClient { MainTopic = mainTopic };
            client.Init(broker);
            Start = DateTime.UtcNow.ToFileTimeUtc();
        }

        public Guid Layout { get; }

        public byte[] SymbolInfo { get; }

        /// <summary>The timestamp of sample 0 (UTC file time).</summary>
        public long Start { get; }

        /// <summary>The number of samples sent so far.</summary>
        public long Published { get; private set; }

        /// <summary>The values of sample n, in the order of the structure's members.</summary>
        public static object[] Values(long n) => new object[] { n % 2 == 1, (short)n, (int)(1000 + n), 0.5 * n };

        /// <summary>Sends the retained descriptions; 0 when all of them went out.</summary>
        public int SendDescriptions()
        {
            int result = client.SendDeviceDescription("Stand-in controller", new Version(1, 0), online: true);
            result |= client.SendStreamDescription(new TcIoTStream_Desc { Layout = Layout, CycleTime = CycleTime, DataSize = (uint)machine.Size });
            return result | client.SendStreamSymbolInfo(SymbolInfo);
        }

        /// <summary>Sends the next message of samples; 0 when it went out.</summary>
        public int SendSamples()
        {
            var header = new TcIoTBinaryStreamHeader(1, 1, (uint)machine.Size, CompressionMethod.Analytics_Compression_None,
                HeaderFlags.SampleTimeStamp, CycleTime, Layout);
            var data = new MemoryStream();
            header.WriteToStream(data);
            using (var streamWriter = new TcIoTBinaryStreamWriter())
            using (var sampleWriter = new TcIoTBinaryStreamSampleWriter((uint)machine.Size))
            {
                for (long n = Published; n < Published + SamplesPerMessage; n++)
                {
                    object[] values = Values(n);
                    sampleWriter.Timestamp = Start + n * CycleTime;
                    sampleWriter.Write(machine.SubSymbols[0], (byte)((bool)values[0] ? 1 : 0));
                    sampleWriter.Write(machine.SubSymbols[1], (short)values[1]);
                    sampleWriter.Write(machine.SubSymbols[2], (int)values[2]);
                    sampleWriter.Write(machine.SubSymbols[3], (double)values[3]);
                    sampleWriter.Flush();
                    streamWriter.Write((TcIoTBinaryStreamSample)sampleWriter.Sample.Copy());
                }
                streamWriter.Flush(data, header);
            }
            int result = client.SendStreamData(data.ToArray());
            if (result == 0)
                Published += SamplesPerMessage;
            return result;
        }

        /// <summary>Sends the descriptions, then one message of samples every 100 ms until cancelled.</summary>
        public async Task RunAsync(CancellationToken cancel)
        {
            SendDescriptions();
            while (!cancel.IsCancellationRequested)
            {
                SendSamples();
                try { await Task.Delay(TimeSpan.FromTicks(CycleTime * SamplesPerMessage), cancel); }
                catch (OperationCanceledException) { }
            }
        }

        public void Dispose()
        {
            client.SendDeviceDescription("Stand-in controller", new Version(1, 0), online: false);
            client.Dispose();
            symbols.Dispose();
            broker.Dispose();
        }
    }
}
