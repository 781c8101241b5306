// Stand-in for the maker's ADS library (not served): called members only, written from the callers.
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using TwinCAT.TypeSystem;

namespace TwinCAT.Ads
{
    /// <summary>
    /// A session to one ADS address: its <see cref="AdsConnection"/> is created on the first connect and kept over
    /// reconnects, and so are the <see cref="Statistics"/>. Derived sessions hook into <see cref="OnConnect"/>,
    /// <see cref="OnConnectAndWaitAsync"/> and <see cref="OnDisconnect"/>.
    /// </summary>
    public class AdsSessionBase : IAdsSession, IDisposable
    {
        private static int s_id;
        private readonly IConfiguration? _configuration;
        private readonly ILoggerFactory? _loggerFactory;
        private AdsConnection? _connection;
        private AdsSymbolServer? _symbolServer;
        private bool _disposed;

        protected AdsSessionBase(AmsAddress address, SessionSettings settings, IConfiguration? configuration, ILoggerFactory? loggerFactory, object? owner)
        {
            Address = address ?? throw new ArgumentNullException(nameof(address));
            Settings = settings ?? SessionSettings.Default;
            _configuration = configuration;
            _loggerFactory = loggerFactory;
            Owner = owner!;
            Id = Interlocked.Increment(ref s_id);
        }

        public AmsAddress Address { get; }

        public AmsNetId NetId => Address.NetId;

        public int Port => Address.Port;

        public object Owner { get; }

        public int Id { get; }

        public string AddressSpecifier => Address.ToString();

        public SessionSettings Settings { get; }

        ISessionSettings ISession.Settings => Settings;

        /// <summary>Sessions are created directly here, not by a session provider.</summary>
        public ISessionProvider Provider => null!;

        public AdsCommunicationStatistics Statistics { get; } = new();

        public DateTimeOffset EstablishedAt { get; private set; }

        public bool IsConnected => _connection is { IsConnected: true };

        /// <summary>The connection (null before the first connect).</summary>
        public AdsConnection Connection => _connection!;

        IConnection ISession.Connection => _connection!;

        public ConnectionState ConnectionState => _connection?.ConnectionState ?? ConnectionState.Disconnected;

        public event EventHandler<ConnectionStateChangedEventArgs>? ConnectionStateChanged;

        /// <summary>The symbols of the session's device, uploaded through its connection on first use (connecting if needed).</summary>
        public ISymbolServer SymbolServer => _symbolServer ??= new AdsSymbolServer((AdsConnection)((ISession)this).EnsureConnection());

        public IConnection Connect() => OnConnect(false);

        public Task<IConnection> ConnectAsync(CancellationToken cancel) => OnConnectAndWaitAsync(false, cancel);

        /// <summary>Connects the connection (created on the first call) to <see cref="Address"/>.</summary>
        protected virtual IConnection OnConnect(bool reconnect)
        {
            if (_disposed)
            {
                throw new ObjectDisposedException(GetType().Name);
            }
            if (_connection is null)
            {
                _connection = new AdsConnection(this, _configuration, _loggerFactory);
                _connection.ConnectionStateChanged += (_, e) => ConnectionStateChanged?.Invoke(this, e);
            }
            _connection.Connect(Address);
            EstablishedAt = DateTimeOffset.Now;
            return _connection;
        }

        protected virtual Task<IConnection> OnConnectAndWaitAsync(bool reconnect, CancellationToken cancel) => Task.Run(() => OnConnect(reconnect), cancel);

        public bool Disconnect() => OnDisconnect();

        protected virtual bool OnDisconnect() => _connection?.Disconnect() ?? false;

        public void Close() => Disconnect();

        /// <summary>Connects if not connected and returns the connection.</summary>
        IConnection ISession.EnsureConnection() => IsConnected ? _connection! : Connect();

        public override string ToString() => $"AdsSession {Id} ({AddressSpecifier})";

        public void Dispose()
        {
            if (!_disposed)
            {
                Disconnect();
                _connection?.Dispose();
                _disposed = true;
            }
            GC.SuppressFinalize(this);
        }
    }
}
