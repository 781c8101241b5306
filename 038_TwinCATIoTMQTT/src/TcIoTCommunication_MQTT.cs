using System;
using System.Buffers;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using MQTTnet;
using MQTTnet.Diagnostics.Logger;
using MQTTnet.Exceptions;
using MQTTnet.Packets;
using MQTTnet.Protocol;
using System.Collections.Concurrent;
using System.Security.Authentication;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using MQTTnet.Formatter;
using System.Net;
using System.Linq;
using TwinCAT.IoT.Definition;

namespace TwinCAT.IoT.MQTT
{

    /// <summary>
    /// Defines the <see cref="TcIoTCommunication_MQTT" />
    /// </summary>
    public class TcIoTCommunication_MQTT : TcIoTCommunication, IMqttNetLogger
    {
        private const int MinTcpBufferSize = 8096;
        /// <summary>
        /// Ticks are 100 ns, so 1000 * 10000 ticks is 1 second and 100 * 10000 ticks is 100 ms.
        /// </summary>
        private const long MinKeepAlivePeriod = 1000 * TimeSpan.TicksPerMillisecond;
        private const long MinCommunicationTimeOut = 100 * TimeSpan.TicksPerMillisecond;

        private IMqttClient _Client;
        private MqttClientOptions _clientOptions;

        /// <summary>
        /// Gets or sets the Client
        /// </summary>
        protected IMqttClient Client
        {
            // Replacing the client disposes the previous instance; assigning the same instance
            // again does nothing, so it is not disposed by mistake.
            get => _Client; set
            {
                if (!ReferenceEquals(_Client, value))
                {
                    _Client?.Dispose();
                    _Client = value;
                }
            }
        }

        private bool _LogCommunication;
        /// <summary>
        /// Gets or sets a value indicating whether LogCommunication
        /// </summary>
        public bool LogCommunication
        {
            get { return _LogCommunication; }
            set
            {
                if (value != _LogCommunication)
                {
                    _LogCommunication = value;
                    // The factory only affects clients created afterwards; an existing client
                    // keeps the logger it was built with.
                    factory = LogCommunication ? new MqttFactoryImpl(this) : new MqttFactoryImpl(null);
                }
            }
        }

        #region Fields

        /// <summary>
        /// Defines the _broker
        /// </summary>
        private readonly string _broker;

        /// <summary>
        /// Defines the _port
        /// </summary>
        private readonly int _port;

        /// <summary>
        /// Defines the _user
        /// </summary>
        private readonly string _user;

        /// <summary>
        /// Defines the _pwd
        /// </summary>
        private readonly string _pwd;

        /// <summary>
        /// Defines the _willTopic
        /// </summary>
        private readonly string _willTopic;

        /// <summary>
        /// Defines the _willMsg
        /// </summary>
        private readonly string _willMsg;

        /// <summary>
        /// Defines the _ca
        /// </summary>
        private readonly string _ca;


        /// <summary>
        /// Defines the _cert
        /// </summary>
        private readonly string _cert;

        /// <summary>
        /// Defines the _key
        /// </summary>
        private readonly string _key;

        /// <summary>
        /// Defines the _key_Pwd
        /// </summary>
        private readonly string _key_Pwd;

        /// <summary>
        /// Defines the _communicationTimeOut
        /// </summary>
        private readonly TimeSpan _communicationTimeOut;

        /// <summary>
        /// Defines the _keepAlivePeriod
        /// </summary>
        private readonly TimeSpan _keepAlivePeriod;

        /// <summary>
        /// Defines the _TcpBufferSize
        /// </summary>
        private readonly int _TcpBufferSize;

        /// <summary>
        /// Initializes a new instance of the <see cref="TcIoTCommunication_MQTT"/> class.
        /// </summary>
        /// <param name="settings">The settings<see cref="ConnectionSettings"/></param>
        public TcIoTCommunication_MQTT(ConnectionSettings settings) : this(settings, "", "")
        {
        }
        /// <summary>
        /// Initializes a new instance of the <see cref="TcIoTCommunication_MQTT"/> class.
        /// </summary>
        /// <param name="settings">The settings<see cref="ConnectionSettings"/></param>
        /// <param name="willTopic">The willTopic<see cref="string"/></param>
        /// <param name="willMsg">The willMsg<see cref="string"/></param>
        public TcIoTCommunication_MQTT(ConnectionSettings settings, string willTopic, string willMsg)
            : this((IMqttConnectionSettings)settings, willTopic, willMsg)
        {
        }
        /// <summary>
        /// Initializes a new instance of the <see cref="TcIoTCommunication_MQTT"/> class.
        /// </summary>
        /// <param name="settings">The settings<see cref="IMqttConnectionSettings"/></param>
        public TcIoTCommunication_MQTT(IMqttConnectionSettings settings) : this(settings, "", "")
        {
        }

        /// <summary>
        /// Declared with an initializer, so every constructor starts with a factory that has no
        /// logger.
        /// </summary>
        internal IMqttFactory factory = new MqttFactoryImpl(null);


        /// <summary>
        /// Initializes a new instance of the <see cref="TcIoTCommunication_MQTT"/> class.
        /// </summary>
        /// <param name="settings">The settings<see cref="IMqttConnectionSettings"/></param>
        /// <param name="willTopic">The willTopic<see cref="string"/></param>
        /// <param name="willMsg">The willMsg<see cref="string"/></param>
        public TcIoTCommunication_MQTT(IMqttConnectionSettings settings, string willTopic, string willMsg)
        {
            // Each instance gets its own Key, which is used to register it in ComList.
            Key = Guid.NewGuid();
            _broker = settings.Broker;
            _port = settings.BrokerPort;
            _user = settings.UserID;
            _pwd = settings.Password;
            _willTopic = willTopic;
            _willMsg = willMsg;

            // Without WithCertificates the certificate fields stay null, and CreateTLSOptions then
            // builds a connection without TLS.
            if (settings.WithCertificates)
            {
                _ca = settings.CA_Certificate;
                _cert = settings.Cert_Certificate;
                _key = settings.Key_Certificate;
                _key_Pwd = settings.Key_Pwd;
            }
            // Values at or below the minimum leave the field at 0 rather than falling back to the
            // minimum, e.g. a TcpBufferSize of 4096 yields 0.
            if (settings.TcpBufferSize > MinTcpBufferSize)
            {
                _TcpBufferSize = settings.TcpBufferSize;
            }

            // A keep-alive of exactly 0 is accepted as given; other values of 1 s or less leave
            // the period at TimeSpan.Zero.
            if (settings.KeepAlivePeriod > MinKeepAlivePeriod || settings.KeepAlivePeriod == 0)
            {
                _keepAlivePeriod = TimeSpan.FromTicks(settings.KeepAlivePeriod);
            }

            // A timeout of 100 ms or less, e.g. 50 * 10000 ticks, leaves the timeout at
            // TimeSpan.Zero.
            if (settings.CommunicationTimeout > MinCommunicationTimeOut)
            {
                _communicationTimeOut = TimeSpan.FromTicks(settings.CommunicationTimeout);
            }
        }


        /// <summary>
        /// Initializes a new instance of the <see cref="TcIoTCommunication_MQTT"/> class.
        /// </summary>
        /// <param name="broker">The broker<see cref="string"/></param>
        public TcIoTCommunication_MQTT(string broker) : this(broker, 1883)
        {
        }
        /// <summary>
        /// Initializes a new instance of the <see cref="TcIoTCommunication_MQTT"/> class.
        /// </summary>
        /// <param name="broker">The broker<see cref="string"/></param>
        /// <param name="port">The port<see cref="int"/></param>
        public TcIoTCommunication_MQTT(string broker, int port) : this(broker, port, "", "", "", "", "", "", "", "")
        {
        }
        /// <summary>
        /// Initializes a new instance of the <see cref="TcIoTCommunication_MQTT"/> class.
        /// </summary>
        /// <param name="broker">The broker<see cref="string"/></param>
        /// <param name="port">The port<see cref="int"/></param>
        /// <param name="user">The user<see cref="string"/></param>
        /// <param name="pwd">The pwd<see cref="string"/></param>
        public TcIoTCommunication_MQTT(string broker, int port, string user, string pwd) : this(broker, port, user, pwd, "", "", "", "", "", "")
        {
        }
        /// <summary>
        /// Initializes a new instance of the <see cref="TcIoTCommunication_MQTT"/> class.
        /// </summary>
        /// <param name="broker">The broker<see cref="string"/></param>
        /// <param name="port">The port<see cref="int"/></param>
        /// <param name="user">The user<see cref="string"/></param>
        /// <param name="pwd">The pwd<see cref="string"/></param>
        /// <param name="willTopic">The willTopic<see cref="string"/></param>
        /// <param name="willMsg">The willMsg<see cref="string"/></param>
        public TcIoTCommunication_MQTT(string broker, int port, string user, string pwd, string willTopic, string willMsg) : this(broker, port, user, pwd, willTopic, willMsg, "", "", "", "")
        {
        }

        /// <summary>
        /// Defines the _Notifications
        /// Contains all subscriptions. Will be transferred to a new broker instance.
        /// </summary>
        private ConcurrentDictionary<string, byte> _Notifications = new ConcurrentDictionary<string, byte>();

        /// <summary>
        /// Initializes a new instance of the <see cref="TcIoTCommunication_MQTT"/> class.
        /// </summary>
        /// <param name="broker">The broker<see cref="string"/></param>
        /// <param name="port">The port<see cref="int"/></param>
        /// <param name="user">The user<see cref="string"/></param>
        /// <param name="pwd">The pwd<see cref="string"/></param>
        /// <param name="ca">The ca<see cref="string"/></param>
        /// <param name="cert">The cert<see cref="string"/></param>
        /// <param name="key">The key<see cref="string"/></param>
        /// <param name="key_Pwd">The key_Pwd<see cref="string"/></param>
        public TcIoTCommunication_MQTT(string broker, int port, string user, string pwd, string ca, string cert, string key, string key_Pwd) : this(broker, port, user, pwd, "", "", ca, cert, key, key_Pwd)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="TcIoTCommunication_MQTT"/> class.
        /// </summary>
        /// <param name="broker">The broker<see cref="string"/></param>
        /// <param name="port">The port<see cref="int"/></param>
        /// <param name="user">The user<see cref="string"/></param>
        /// <param name="pwd">The pwd<see cref="string"/></param>
        /// <param name="willTopic">The willTopic<see cref="string"/></param>
        /// <param name="willMsg">The willMsg<see cref="string"/></param>
        /// <param name="ca">The ca<see cref="string"/></param>
        /// <param name="cert">The cert<see cref="string"/></param>
        /// <param name="key">The key<see cref="string"/></param>
        /// <param name="key_Pwd">The key_Pwd<see cref="string"/></param>
        public TcIoTCommunication_MQTT(string broker, int port, string user, string pwd, string willTopic, string willMsg, string ca, string cert, string key, string key_Pwd) : base()
        {
            Key = Guid.NewGuid();
            _broker = broker;
            _port = port;
            _user = user;
            _pwd = pwd;
            _willTopic = willTopic;
            _willMsg = willMsg;
            _ca = ca;
            _cert = cert;
            _key = key;
            _key_Pwd = key_Pwd;
            // Defaults for the string-based constructors: a 32 KiB buffer, a 60 s keep-alive and a
            // 3 s timeout.
            _TcpBufferSize = 32768;
            _keepAlivePeriod = TimeSpan.FromSeconds(60);
            _communicationTimeOut = TimeSpan.FromSeconds(3);
        }

        #endregion Constructors

        /// <summary>
        /// Gets the CommunicationTyp
        /// </summary>
        public override TcIoTCommunicationType Type => TcIoTCommunicationType.MQTT;

        /// <summary>
        /// Gets the Typ Name
        /// </summary>
        public override string TypeName => "MQTT";

        /// <summary>
        /// Gets a value indicating whether Connected
        /// </summary>
        public override bool Connected => Client != null && Client.IsConnected;

        /// <summary>
        /// Gets the Settings
        /// </summary>
        public ConnectionSettings Settings => new ConnectionSettings()
        {
            Broker = _broker,
            BrokerPort = _port,
            UserID = _user,
            Password = _pwd,
            WithCertificates = !string.IsNullOrEmpty(_ca),
            CA_Certificate = _ca,
            Cert_Certificate = _cert,
            Key_Certificate = _key,
            Key_Pwd = _key_Pwd,
            KeepAlivePeriod = _keepAlivePeriod.Ticks,
            CommunicationTimeout = _communicationTimeOut.Ticks,
            TcpBufferSize = _TcpBufferSize,
        };

        /// <summary>
        /// Gets or sets a value indicating whether RetainsLeaveBehind
        /// </summary>
        public bool RetainsLeaveBehind { get; set; } = false;

        /// <summary>
        /// Defines the _RetainTopics
        /// </summary>
        private ConcurrentDictionary<string, byte> _RetainTopics = new ConcurrentDictionary<string, byte>();

        /// <summary>
        /// Gets or sets a value indicating whether AdditionalLogTrace
        /// </summary>
        public bool AdditionalLogTrace { get; set; } = false;

        /// <summary>
        /// _cts_conn is cancelled by each new connect and by disconnect; _cts_reconn is cancelled
        /// by each new reconnect and by a disconnect that is not part of a reconnect.
        /// </summary>
        private CancellationTokenSource _cts_conn;
        private CancellationTokenSource _cts_reconn;

        /// <summary>
        /// The _InitClient
        /// </summary>
        private void _InitClient()
        {
            // The client and its options are only built when no client exists; DisconnectAsync
            // sets Client to null, so every reconnect gets a fresh client and a new ClientId.
            if (Client == null)
            {
                if (AdditionalLogTrace)
                {
                    // Trace output from the client needs both AdditionalLogTrace here and
                    // LogCommunication on the factory.
                    Client = factory.CreateMqttClient(this);
                }
                else 
                {
                    Client = factory.CreateMqttClient(null);
                }

                // CleanSession is true, so the broker forgets subscriptions on disconnect;
                // _Notifications is replayed after a reconnect to restore them.
                _clientOptions = new MqttClientOptions()
                {
                    ClientId = Guid.NewGuid().ToString(),
                    ProtocolVersion = MqttProtocolVersion.V311,
                    KeepAlivePeriod = _keepAlivePeriod,
                    Timeout = _communicationTimeOut,
                    CleanSession = true,
                    ChannelOptions = new MqttClientTcpOptions()
                    {
                        RemoteEndpoint = new DnsEndPoint(_broker, _port),
                        TlsOptions = CreateTLSOptions(),
                        BufferSize = _TcpBufferSize,
                    },
                    Credentials = string.IsNullOrWhiteSpace(_user) ? null : new MqttClientCredentials(_user, System.Text.Encoding.UTF8.GetBytes(_pwd))
                };
                UpdateWillSettings(_clientOptions);
            }
        }

        /// <summary>
        /// The CreateTLSOptions
        /// </summary>
        /// <returns>The <see cref="MqttClientTlsOptions"/></returns>
        private MqttClientTlsOptions CreateTLSOptions()
        {
            // TLS stays off unless all three of CA, certificate and key paths are set.
            var result = new MqttClientTlsOptions
            {
                UseTls = false,
                IgnoreCertificateChainErrors = false,
                IgnoreCertificateRevocationErrors = true,
                AllowUntrustedCertificates = false,
            };
            if (string.IsNullOrEmpty(_ca)
                || string.IsNullOrEmpty(_cert)
                || string.IsNullOrEmpty(_key))
            {
                return result;
            }
            // These loads run before UseTls is set, so a missing or unreadable file throws here
            // and the connect attempt fails.
            var ca = CertificationHelper.LoadCertificateAuthority(_ca);
            var cert = CertificationHelper.LoadClientCertificate(_cert, _key, _key_Pwd);
            result.SslProtocol = SslProtocols.Tls12;
            result.UseTls = true;

            // The provider loads the same files a second time for its own collection.
            result.ClientCertificatesProvider = new CertifacteProvider(_ca, _cert, _key, _key_Pwd);
            // The captured CA is used as the only trust anchor when checking the broker.
            result.CertificateValidationHandler = args => ValidateBrokerCertificate(args, ca);

            return result;
        }

        private static bool ValidateBrokerCertificate(MqttClientCertificateValidationEventArgs args, X509Certificate2 ca)
        {
            // A certificate accepted by the system store is taken without a further check.
            if (args.SslPolicyErrors == SslPolicyErrors.None)
            {
                return true;
            }
            // Only chain errors are retried against the configured CA; a name mismatch or a
            // missing certificate is always rejected.
            if (args.Certificate == null || (args.SslPolicyErrors & ~SslPolicyErrors.RemoteCertificateChainErrors) != SslPolicyErrors.None)
            {
                return false;
            }
            // Builds a chain that trusts only the configured CA and skips revocation, using the
            // intermediates the broker sent as extra certificates.
            using var chain = new X509Chain();
            chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
            chain.ChainPolicy.CustomTrustStore.Add(ca);
            chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            if (args.Chain != null)
            {
                foreach (var element in args.Chain.ChainElements)
                {
                    chain.ChainPolicy.ExtraStore.Add(element.Certificate);
                }
            }
            using var serverCert = new X509Certificate2(args.Certificate);
            return chain.Build(serverCert);
        }

        private void UpdateWillSettings(MqttClientOptions options)
        {
            // The will is only set when both topic and message are non-empty; it is always
            // published retained.
            if (string.IsNullOrEmpty(_willTopic) || string.IsNullOrEmpty(_willMsg))
            {
                return;
            }
            options.WillTopic = _willTopic;
            options.WillPayload = Encoding.UTF8.GetBytes(_willMsg);
            options.WillRetain = true;
        }

        #region Create Connection

        /// <summary>
        /// The CreateInstance
        /// </summary>
        /// <param name="identifier">The identifier<see cref="string"/></param>
        /// <returns>The <see cref="TcIoTCommunication"/></returns>
        public override TcIoTCommunication CreateInstance(string identifier = "")
        {
            return CreateInstance("", "", identifier);
        }
        /// <summary>
        /// The CreateInstance
        /// </summary>
        /// <param name="willTopic">The willTopic<see cref="string"/></param>
        /// <param name="willMsg">The willMsg<see cref="string"/></param>
        /// <param name="identifier">The identifier<see cref="string"/></param>
        /// <returns>The <see cref="TcIoTCommunication"/></returns>
        public override TcIoTCommunication CreateInstance(string willTopic, string willMsg, string identifier = "")
        {
            // The child copies this connection's settings but not its subscriptions; it is
            // registered in ComList and removes itself from the list when disposed.
            var result = new TcIoTCommunication_MQTT(Settings, willTopic, willMsg)
            {
                RetainsLeaveBehind = RetainsLeaveBehind,
                AdditionalLogTrace = AdditionalLogTrace,
                Identifier = identifier
            };

            result.Disposed += Com_Disposed;
            result.Trace += Com_Trace;

            ComList.TryAdd(result.Key, result);
            return result;
        }

        /// <summary>
        /// The ConnectAsync
        /// </summary>
        /// <param name="withSubConnections">The withSubConnections<see cref="bool"/></param>
        /// <returns>The <see cref="Task{int}"/></returns>
        public override async Task<int> ConnectAsync(bool withSubConnections, CancellationToken ct)
        {
            try
            {
                // A new connect cancels any connect already in progress that used an internal
                // token.
                if (_cts_conn != null)
                {
                    _cts_conn.Cancel();
                }

                // An internal token is only created when the caller passes none, so it can be
                // cancelled later by DisconnectAsync or another connect.
                if (ct == CancellationToken.None)
                {
                    _cts_conn = new CancellationTokenSource();
                    ct = _cts_conn.Token;
                }

                return await _ConnectAsync(withSubConnections, ct).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                OnTrace(TcIoTTraceEventArgs.Severity.Error, ex.Message);
                // byte.MaxValue (255) is the general failure code returned by this class.
                return byte.MaxValue;
            }
        }

        /// <summary>
        /// The ConnectAsync
        /// </summary>
        /// <param name="withAllSubConnections">The withAllSubConnections<see cref="bool"/></param>
        /// <returns>The <see cref="Task{int}"/></returns>
        private async Task<int> _ConnectAsync(bool withAllSubConnections, CancellationToken cancellationToken)
        {
            int result = 0;
            try
            {
                // Handlers are removed before being attached, so a reused disconnected client
                // holds each handler only once.
                if (!Connected)
                {
                    _InitClient();
                    Client.ApplicationMessageReceivedAsync -= _ClientReceivedMessage;
                    Client.ConnectedAsync -= _ClientConnected;
                    Client.DisconnectedAsync -= _ClientDisconnected;
                    Client.ApplicationMessageReceivedAsync += _ClientReceivedMessage;
                    Client.ConnectedAsync += _ClientConnected;
                    Client.DisconnectedAsync += _ClientDisconnected;

                    var res = await Client.ConnectAsync(_clientOptions, cancellationToken).ConfigureAwait(false);

                    // 0 means the broker accepted the connection; other values are the broker's
                    // connect result code.
                    result = (int)res.ResultCode;
                    if (result != 0)
                    {
                        return result;
                    }
                }

                // Children are connected even if this client was already connected; the first
                // failing child stops the loop and its code is returned.
                if (withAllSubConnections)
                {
                    foreach (var com in ComList.Values)
                    {
                        result = await com.ConnectAsync(true, cancellationToken).ConfigureAwait(false);
                        if (result != 0)
                        {
                            break;
                        }
                    }
                }
                return result;
            }
            catch (MqttCommunicationException ex)
            {
                // A communication error returns its HResult, which is usually negative and so
                // distinct from broker result codes.
                result = ex.HResult;
                OnTrace(TcIoTTraceEventArgs.Severity.Error, ex.Message);
                return ex.HResult;
            }
            catch (Exception ex)
            {
                result = byte.MaxValue;
                OnTrace(TcIoTTraceEventArgs.Severity.Error, ex.Message);
                return byte.MaxValue;
            }
        }

        /// <summary>
        /// The DisconnectAsync
        /// </summary>
        /// <returns>The <see cref="Task"/></returns>
        protected override async Task DisconnectAsync(bool IsReconnecting, CancellationToken ct)
        {
            if (Client != null)
            {
                try
                {
                    if (_cts_conn != null)
                    {
                        _cts_conn.Cancel();
                    }

                    // During a reconnect the reconnect token must stay alive, since the reconnect
                    // itself is running on it.
                    if (!IsReconnecting)
                    {
                        if (_cts_reconn != null)
                        {
                            _cts_reconn.Cancel();
                        }
                    }

                    if (Client.IsConnected)
                    {
                        // Retained values are cleared by publishing an empty retained payload,
                        // which removes them from the broker; this has to happen before the
                        // disconnect while the client can still publish.
                        if (!RetainsLeaveBehind)
                        {
                            foreach (var topic in _RetainTopics.Keys.ToArray())
                            {
                                try
                                {
                                    // A failure on one topic is swallowed so the remaining topics
                                    // are still cleared, and the topic is dropped from the list
                                    // either way.
                                    await SendDataAsync(topic, new byte[] { }, true, ct).ConfigureAwait(false);
                                }
                                catch { }
                                _ = _RetainTopics.TryRemove(topic, out _);
                            }
                        }
                        await Client.DisconnectAsync(new MqttClientDisconnectOptions() { Reason = MqttClientDisconnectOptionsReason.NormalDisconnection }, ct).ConfigureAwait(false);
                    }
                }
                catch (Exception ex)
                {
                    OnTrace(TcIoTTraceEventArgs.Severity.Error, ex.Message);
                }
                finally
                {
                    // Always dropping and disposing the client, even after an error, makes the
                    // next connect build a new one.
                    Client = null;
                }
            }
        }

        /// <summary>
        /// The ReConnectAsync
        /// </summary>
        /// <param name="withSubConnections">The withSubConnections<see cref="bool"/></param>
        /// <returns>The <see cref="Task{int}"/></returns>
        public override async Task<int> ReConnectAsync(bool withSubConnections, bool onlyDisconnectedConnections, CancellationToken ct)
        {
            try
            {
                // Only the previous internal token is cancelled here; a token supplied by the
                // caller is not replaced.
                if (_cts_reconn != null)
                {
                    _cts_reconn.Cancel();
                    _cts_reconn = null;
                }

                if (ct == CancellationToken.None)
                {
                    _cts_reconn = new CancellationTokenSource();
                    ct = _cts_reconn.Token;
                }

                return await _ReConnectAsync(withSubConnections, onlyDisconnectedConnections, ct).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                OnTrace(TcIoTTraceEventArgs.Severity.Error, ex.Message);
                return byte.MaxValue;
            }
        }

        /// <summary>
        /// The _ReConnectAsync
        /// </summary>
        /// <param name="withAllSubConnections">The withAllSubConnections<see cref="bool"/></param>
        /// <returns>The <see cref="Task{int}"/></returns>
        protected async Task<int> _ReConnectAsync(bool withAllSubConnections, bool onlyDisconnectedConnections, CancellationToken ct)
        {
            // With onlyDisconnectedConnections a connection that is still up is left alone, and
            // the connect step below is then skipped as well.
            if (!onlyDisconnectedConnections || (onlyDisconnectedConnections && !Connected))
            {
                await DisconnectAsync(true, ct).ConfigureAwait(false);
            }

            OnTrace(TcIoTTraceEventArgs.Severity.Info, "Reconnect: Broker:" + _broker);

            if (withAllSubConnections)
            {
                foreach (var com in ComList.Values)
                {
                    if (!onlyDisconnectedConnections || (onlyDisconnectedConnections && !com.Connected))
                    {
                        // Children reconnect before this connection, and their results are
                        // ignored.
                        await com.ReConnectAsync(true, ct).ConfigureAwait(false);
                    }
                }
            }

            if (!Connected)
            {
                var result = await _ConnectAsync(false, ct).ConfigureAwait(false);
                // Subscriptions are replayed without adding them to the list again, because they
                // are already in it.
                if (result == 0 && _Notifications.Count > 0 && Connected)
                {
                    _ = await AddNotificationAsync(_Notifications.Keys.ToArray(), false, ct).ConfigureAwait(false);
                }

                return result;
            }
            return 0;
        }

        #endregion Create Connection

        #region Data

        /// <summary>
        /// The SendDataAsync
        /// </summary>
        /// <param name="topic">The topic<see cref="string"/></param>
        /// <param name="data">The data<see cref="byte[]"/></param>
        /// <returns>The <see cref="Task{int}"/></returns>
        public override async Task<int> SendDataAsync(string topic, byte[] data, bool retain, CancellationToken ct)
        {
            int res = 0;

            if (Client != null)
            {
                try
                {
                    var message = new MqttApplicationMessage
                    {
                        Topic = topic,
                        PayloadSegment = new ArraySegment<byte>(data ?? new byte[] { }),
                        Retain = retain,
                        QualityOfServiceLevel = retain ? MqttQualityOfServiceLevel.AtLeastOnce : MqttQualityOfServiceLevel.AtMostOnce,
                    };

                    var result = await Client.PublishAsync(message, ct).ConfigureAwait(false);

                    if (result.ReasonCode != MqttClientPublishReasonCode.Success)
                    {
                        throw new Exception(result.ReasonString);
                    }

                    if (retain)
                    {
                        // A non-empty retained publish records the topic for clearing on
                        // disconnect; an empty one clears the retained value, so the topic is
                        // dropped from the list.
                        if (data != null && data.Length > 0)
                        {
                            if (!_RetainTopics.ContainsKey(topic))
                            {
                                _ = _RetainTopics.TryAdd(topic, 0);
                            }
                        }
                        else
                        {
                            if (_RetainTopics.ContainsKey(topic))
                            {
                                _ = _RetainTopics.TryRemove(topic, out _);
                            }
                        }
                    }
                    // This always reports 0, since a failure jumps to the catch before reaching
                    // it.
                    OnTrace(TcIoTTraceEventArgs.Severity.Debug, $"SendDataAsync: Topic:{topic} | Result:{res}");
                }
                catch (Exception ex)
                {
                    res = byte.MaxValue;
                    OnTrace(TcIoTTraceEventArgs.Severity.Error, ex.Message);
                }
            }
            // Returns 0 both on success and when there is no client, and 255 on any failure.
            return res;
        }

        #endregion Data

        #region Subscribe

        /// <summary>
        /// The AddNotification
        /// </summary>
        /// <param name="topics">The topics<see cref="String[]"/></param>
        /// <returns>The <see cref="Task{int}"/></returns>
        public override Task<int> AddNotificationAsync(string[] topics, CancellationToken ct)
        {
            return AddNotificationAsync(topics, true, ct);
        }

        /// <summary>
        /// The AddNotification
        /// </summary>
        /// <param name="topics">The topics<see cref="String[]"/></param>
        /// <returns>The <see cref="Task{int}"/></returns>
        private async Task<int> AddNotificationAsync(string[] topics, bool addToList, CancellationToken ct)
        {
            int res = 0;
            // With no client the call does nothing and returns 0, and the topics are not stored
            // for later replay.
            if (Client != null && topics != null)
            {
                try
                {
                    var tFilterlist = new List<MqttTopicFilter>();

                    foreach (var topic in topics)
                    {
                        if (topic != null)
                        {
                            tFilterlist.Add(new MqttTopicFilter() { Topic = topic });
                        }
                    }

                    var options = new MqttClientSubscribeOptions() { TopicFilters = tFilterlist };
                    var result = await Client.SubscribeAsync(options, ct).ConfigureAwait(false);

                    //Check result
                    if (result != null && result.Items != null && result.Items.Count > 0)
                    {
                        foreach (var item in result.Items)
                        {
                            // Any granted level other than QoS 0 is reported as a failure, and res
                            // keeps the code of the last such item.
                            if (item.ResultCode != MqttClientSubscribeResultCode.GrantedQoS0)
                            {
                                res = (int)item.ResultCode;
                                OnTrace(TcIoTTraceEventArgs.Severity.Error, $"AddNotificationAsync - Subscribe ResultCode {res}");
                            }
                        }
                    }

                    // Topics are stored even if the broker refused some of them, so a reconnect
                    // tries them again; a null entry here throws and is caught below.
                    if (addToList)
                    {
                        foreach (var topic in topics)
                        {
                            var tValue = byte.MinValue;
                            _ = _Notifications.TryAdd(topic, tValue);
                        }
                    }
                }
                catch (MqttCommunicationException ex)
                {
                    res = ex.HResult;
                    OnTrace(TcIoTTraceEventArgs.Severity.Error, ex.Message);
                }
                catch (Exception ex)
                {
                    res = byte.MaxValue;
                    OnTrace(TcIoTTraceEventArgs.Severity.Error, ex.Message);
                }
            }
            return res;
        }

        /// <summary>
        /// The DeleteNotification
        /// </summary>
        /// <param name="topics">The topics<see cref="string[]"/></param>
        /// <returns>The <see cref="Task"/></returns>
        public override async Task DeleteNotificationAsync(string[] topics, CancellationToken ct)
        {
            if (Connected)
            {
                try
                {
                    var options = new MqttClientUnsubscribeOptions() { TopicFilters = new List<string>(topics) };
                    _ = await Client.UnsubscribeAsync(options, ct).ConfigureAwait(false);
                    // The local list is only updated when the unsubscribe call returns without an
                    // exception.
                    if (options.TopicFilters.Count > 0)
                    {
                        foreach (var r in topics)
                        {
                            if (_Notifications.ContainsKey(r))
                            {
                                _ = _Notifications.TryRemove(r, out _);
                            }
                        }
                    }
                }
                catch (MqttCommunicationException ex)
                {
                    OnTrace(TcIoTTraceEventArgs.Severity.Error, ex.Message);
                }
                catch (Exception ex)
                {
                    OnTrace(TcIoTTraceEventArgs.Severity.Error, ex.Message);
                }
            }
        }

        #endregion Subscribe

        /// <summary>
        /// The OnNotificationReceived
        /// </summary>
        /// <param name="e">The e<see cref="TcIoTNotificationEventArgs"/></param>
        protected override void OnNotificationReceived(TcIoTNotificationEventArgs e)
        {
            OnTrace(TcIoTTraceEventArgs.Severity.Info, "Notification Received: " + e.Notification);
            base.OnNotificationReceived(e);
        }

        /// <summary>
        /// The OnConnectionEstablished
        /// </summary>
        /// <param name="e">The e<see cref="EventArgs"/></param>
        protected override void OnConnectionEstablished(EventArgs e)
        {
            OnTrace(TcIoTTraceEventArgs.Severity.Info, "Connection Established: " + _broker);
            base.OnConnectionEstablished(e);
        }

        /// <summary>
        /// The OnConnectionClosed
        /// </summary>
        /// <param name="e">The e<see cref="EventArgs"/></param>
        protected override void OnConnectionClosed(EventArgs e)
        {
            OnTrace(TcIoTTraceEventArgs.Severity.Info, "Connection Closed: " + _broker);
            base.OnConnectionClosed(e);
        }

        /// <summary>
        /// The Com_Disposed
        /// </summary>
        /// <param name="sender">The sender<see cref="object"/></param>
        /// <param name="e">The e<see cref="EventArgs"/></param>
        private void Com_Disposed(object sender, EventArgs e)
        {
            if (sender is TcIoTCommunication com)
            {
                if (ComList.ContainsKey(com.Key))
                {
                    _ = ComList.TryRemove(com.Key, out _);
                }
            }
        }

        /// <summary>
        /// The Com_Trace
        /// </summary>
        /// <param name="sender">The sender<see cref="object"/></param>
        /// <param name="e">The e<see cref="ITcIoTTraceEventArgs"/></param>
        private void Com_Trace(object sender, ITcIoTTraceEventArgs e)
        {
            // Child trace output is forwarded through this instance, so subscribers of the parent
            // see it; the cast fails for other ITcIoTTraceEventArgs types.
            base.OnTrace((TcIoTTraceEventArgs)e);
        }

        /// <summary>
        /// The _ClientConnected
        /// </summary>
        /// <param name="e">The e<see cref="MqttClientConnectedEventArgs"/></param>
        private Task _ClientConnected(MqttClientConnectedEventArgs e)
        {
            if (e.ConnectResult.ResultCode == MqttClientConnectResultCode.Success)
            {
                OnConnectionEstablished(EventArgs.Empty);
            }
            else
            {
                OnTrace(TcIoTTraceEventArgs.Severity.Info, e.ConnectResult.ToString());
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// The _ClientDisconnected
        /// </summary>
        /// <param name="e">The e<see cref="MqttClientDisconnectedEventArgs"/></param>
        private Task _ClientDisconnected(MqttClientDisconnectedEventArgs e)
        {
            OnConnectionClosed(EventArgs.Empty);

            return Task.CompletedTask;
        }

        /// <summary>
        /// The _ClientReceivedMessage
        /// </summary>
        /// <param name="e">The e<see cref="MqttApplicationMessageReceivedEventArgs"/></param>
        private Task _ClientReceivedMessage(MqttApplicationMessageReceivedEventArgs e)
        {
            // Messages are forwarded on the thread pool so slow handlers do not block the client's
            // receive loop; because of that, delivery order across messages is not guaranteed.
            return Task.Run(() =>
            {
                try
                {
                    // An empty segment is passed on as a null payload rather than an empty array.
                    var payload = e.ApplicationMessage.Payload.IsEmpty ? null : e.ApplicationMessage.Payload.ToArray();
                    OnNotificationReceived(new TcIoTNotificationEventArgs(e.ApplicationMessage.Topic, payload));
                }
                catch (Exception ex)
                {
                    OnTrace(TcIoTTraceEventArgs.Severity.Error, "_client_MqttMsgPublishReceived: " + ex.Message);
                }
            });
        }

        /// <summary>
        /// The Dispose
        /// </summary>
        /// <param name="disposing">The disposing<see cref="bool"/></param>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Subscriptions are cleared before the disconnect, so no replay can happen
                // afterwards.
                _Notifications.Clear();

                if (Client != null && Client.IsConnected)
                {
                    // The disconnect also clears retained topics unless RetainsLeaveBehind is set.
                    Disconnect();
                }
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The Publish
        /// </summary>
        /// <param name="logLevel">The logLevel<see cref="MqttNetLogLevel"/></param>
        /// <param name="source">The source<see cref="string"/></param>
        /// <param name="message">The message<see cref="string"/></param>
        /// <param name="parameters">The parameters<see cref="object[]"/></param>
        /// <param name="exception">The exception<see cref="Exception"/></param>
        void IMqttNetLogger.Publish(MqttNetLogLevel logLevel, string source, string message, object[] parameters, Exception exception)
        {
            if (exception != null)
            {
                OnTrace(TcIoTTraceEventArgs.Severity.Error, exception.Message);
            }
            else
            {
                // The message is treated as a composite format string, so braces in it without
                // parameters can make string.Format throw.
                OnTrace(FromMqttnetLogLevel(logLevel), string.Format(message, parameters));
            }
        }

        /// <summary>
        /// Gets a value indicating whether IsEnabled
        /// </summary>
        bool IMqttNetLogger.IsEnabled => true;

        /// <summary>
        /// Levels with no direct match are reported as Debug.
        /// </summary>
        private TcIoTTraceEventArgs.Severity FromMqttnetLogLevel(MqttNetLogLevel logLevel)
        {
            switch (logLevel)
            {
                case MqttNetLogLevel.Verbose:
                    return TcIoTTraceEventArgs.Severity.Debug;

                case MqttNetLogLevel.Info:
                    return TcIoTTraceEventArgs.Severity.Info;

                case MqttNetLogLevel.Warning:
                    return TcIoTTraceEventArgs.Severity.Warning;

                case MqttNetLogLevel.Error:
                    return TcIoTTraceEventArgs.Severity.Error;

                default:
                    return TcIoTTraceEventArgs.Severity.Debug;
            }
        }
    }
}
