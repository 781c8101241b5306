// Stand-in for the maker's native measurement core (TcMeasurementCore, not served): the core of the program: its
// configuration (051's Server payload, as 041's MeaSrvProcessHandler writes it), the server node on the configured
// AMS port, ids, and the log file (--syslog).
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using TwinCAT.Ads;
using TwinCAT.Measurement.Server.Client;
using AdsVersion = TwinCAT.Measurement.Server.Client.AdsVersion;
using TwinCAT.Measurement.Server.Client.Serializer;

namespace TcMeasurementCore
{
    /// <summary>
    /// The measurement server: registers its server node at the AMS router; sessions, runtimes and the objects of
    /// the runtimes follow on their own ports as the clients create them.
    /// </summary>
    public sealed class MeasurementCore : IDisposable
    {
        /// <summary>AMS port of the server when the configuration names none.</summary>
        public const ushort DefaultPort = 35200;

        internal static readonly AdsVersion Version = new(3, 4, 40);

        /// <summary>The server's error texts (<see cref="IndexOffsets.ServerErrorInfo"/>) for the ADS codes it answers with.</summary>
        internal static readonly IReadOnlyList<(uint Code, string Text)> ErrorTexts = new[]
        {
            ((uint)AdsErrorCode.DeviceServiceNotSupported, "Service not supported by the measurement core stand-in."),
            ((uint)AdsErrorCode.DeviceInvalidOffset, "Unknown element (session, runtime or object id)."),
            ((uint)AdsErrorCode.DeviceInvalidData, "Invalid payload."),
            ((uint)AdsErrorCode.DeviceInvalidState, "Runtime is not started."),
        };

        private readonly object _logSync = new();
        private readonly string? _logPath;
        private ServerNode? _server;
        private int _nextId = 1;
        private int _nextObjectId = 0x01010000;

        public MeasurementCore(Server configuration, string? logPath = null)
        {
            Configuration = configuration ?? new Server();
            _logPath = string.IsNullOrEmpty(logPath) ? null : logPath;
            Port = PortOf(Configuration);
        }

        /// <summary>Reads the configuration file (JSON of 051's <see cref="Server"/>).</summary>
        public static MeasurementCore FromFile(string configPath, string? logPath = null)
        {
            var configuration = SerializerFactory.Create(SerializerType.Json)!.Deserialize<Server>(File.ReadAllText(configPath), null);
            return new MeasurementCore(configuration, logPath);
        }

        public Server Configuration { get; internal set; }

        /// <summary>The server's AMS port: the port of the configured AMS address ("netid:port"), else 35200.</summary>
        public ushort Port { get; }

        public DateTime StartTime { get; private set; }

        /// <summary>Address of the server node once started.</summary>
        public AmsAddress? Address => _server?.ServerAddress;

        /// <summary>Number of sessions, runtimes and kernel objects (for the log and tests).</summary>
        public (int Sessions, int Runtimes, int Objects) Count
        {
            get
            {
                int sessions = 0, runtimes = 0, objects = 0;
                foreach (var session in _server?.Sessions ?? Array.Empty<SessionNode>())
                {
                    sessions++;
                    foreach (var runtime in session.Runtimes)
                    {
                        runtimes++;
                        objects += runtime.Objects.Count;
                    }
                }
                return (sessions, runtimes, objects);
            }
        }

        /// <summary>Registers the server node at the router.</summary>
        public void Start()
        {
            if (_server != null) return;
            if (!string.IsNullOrEmpty(Configuration.WorkDir)) Directory.CreateDirectory(Configuration.WorkDir);
            StartTime = DateTime.Now;
            _server = new ServerNode(this, Port);
            _server.ConnectServer();
            Log("Core", SeverityType.Normal, $"Measurement core stand-in {Version} running on {_server.ServerAddress}");
        }

        internal uint NextId() => (uint)Interlocked.Increment(ref _nextId);

        internal uint NextObjectId() => (uint)Interlocked.Increment(ref _nextObjectId);

        internal void Log(string node, SeverityType severity, string message)
        {
            var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{severity}] {node}: {message}";
            lock (_logSync)
            {
                if (_logPath is null) return;
                try
                {
                    File.AppendAllText(_logPath, line + System.Environment.NewLine);
                }
                catch (IOException)
                {
                }
            }
        }

        private static ushort PortOf(Server configuration)
        {
            var address = configuration.Ams?.Address;
            int colon = address?.LastIndexOf(':') ?? -1;
            return colon >= 0 && ushort.TryParse(address![(colon + 1)..], out var port) && port != 0 ? port : DefaultPort;
        }

        public void Dispose()
        {
            _server?.Dispose();
            _server = null;
        }
    }
}
