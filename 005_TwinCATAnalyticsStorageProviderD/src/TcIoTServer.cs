using MQTTnet.Protocol;
using MQTTnet.Server;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;

namespace TwinCAT.Analytics.StorageProvider.Distributor
{
    /// <summary>
    /// MQTT broker of the distributor. Listens on the address of the server name and the given
    /// port, with TLS when certificates are given. Once a user is added, only clients with a
    /// listed user name and password may connect; without users every client is accepted.
    /// </summary>
    public class TcIoTServer
    {
        private readonly string _name;
        private readonly int _port;
        private readonly string _caCert;
        private readonly string _cert;
        private readonly string _keyCert;
        private readonly string _keyPwd;
        private readonly ConcurrentDictionary<string, string> _users = new ConcurrentDictionary<string, string>();
        private MqttServer _server;

        /// <summary>
        /// Raised for every MQTTnet log message while the server runs with trace logging.
        /// </summary>
        public event EventHandler<TcIotServerTraceEventArgs> TraceMessageReceived;

        public TcIoTServer(string name, int port) : this(name, port, null, null, null, null)
        {
        }

        public TcIoTServer(string name, int port, string caCert, string cert, string keyCert, string keyPwd)
        {
            _name = name;
            _port = port;
            _caCert = caCert;
            _cert = cert;
            _keyCert = keyCert;
            _keyPwd = keyPwd;
        }

        public bool IsStarted => _server != null && _server.IsStarted;

        /// <summary>
        /// Adds or replaces a user that may connect.
        /// </summary>
        public void AddUser(string user, string pwd)
        {
            _users[user] = pwd ?? "";
        }

        /// <summary>
        /// Starts the broker; a port already in use or a certificate that cannot be read throws.
        /// </summary>
        public async Task Start(bool traceLog)
        {
            var logger = new TcIoTServerTraceLogger();
            logger.TraceMessageReceived += (s, e) => TraceMessageReceived?.Invoke(this, e);
            var factory = traceLog ? new MqttServerFactory(logger) : new MqttServerFactory();

            IPAddress address = GetAddress(_name);
            var builder = factory.CreateServerOptionsBuilder();
            if (string.IsNullOrEmpty(_cert) || string.IsNullOrEmpty(_keyCert))
            {
                builder.WithDefaultEndpoint().WithDefaultEndpointPort(_port);
                if (address.AddressFamily == AddressFamily.InterNetworkV6)
                    builder.WithDefaultEndpointBoundIPV6Address(address).WithDefaultEndpointBoundIPAddress(IPAddress.None);
                else
                    builder.WithDefaultEndpointBoundIPAddress(address).WithDefaultEndpointBoundIPV6Address(IPAddress.None);
            }
            else
            {
                // The same loading as the client side (038 CertificationHelper): PEM certificate
                // and key, re-imported through PFX so TLS can use the private key.
                using X509Certificate2 pem = string.IsNullOrEmpty(_keyPwd)
                    ? X509Certificate2.CreateFromPemFile(_cert, _keyCert)
                    : X509Certificate2.CreateFromEncryptedPemFile(_cert, _keyPwd, _keyCert);
                X509Certificate2 ca = string.IsNullOrEmpty(_caCert) ? null : X509CertificateLoader.LoadCertificateFromFile(_caCert);
                builder.WithoutDefaultEndpoint()
                    .WithEncryptedEndpoint()
                    .WithEncryptedEndpointPort(_port)
                    .WithEncryptionCertificate(pem.Export(X509ContentType.Pfx))
                    .WithEncryptionSslProtocol(SslProtocols.Tls12)
                    .WithClientCertificate((sender, certificate, chain, errors) => ValidateClientCertificate(certificate, errors, ca), false);
                if (address.AddressFamily == AddressFamily.InterNetworkV6)
                    builder.WithEncryptedEndpointBoundIPV6Address(address).WithEncryptedEndpointBoundIPAddress(IPAddress.None);
                else
                    builder.WithEncryptedEndpointBoundIPAddress(address).WithEncryptedEndpointBoundIPV6Address(IPAddress.None);
            }

            var server = traceLog ? factory.CreateMqttServer(builder.Build(), logger) : factory.CreateMqttServer(builder.Build());
            server.ValidatingConnectionAsync += ValidateConnection;
            try
            {
                await server.StartAsync().ConfigureAwait(false);
            }
            catch
            {
                server.Dispose();
                throw;
            }
            _server = server;
        }

        public async Task Stop()
        {
            var server = _server;
            _server = null;
            if (server != null)
            {
                await server.StopAsync(new MqttServerStopOptions()).ConfigureAwait(false);
                server.Dispose();
            }
        }

        /// <summary>
        /// The clients connected at the time of the call.
        /// </summary>
        public async IAsyncEnumerable<TcIoTServerClientInfo> GetClients()
        {
            var server = _server;
            if (server == null)
                yield break;
            foreach (var client in await server.GetClientsAsync().ConfigureAwait(false))
            {
                yield return new TcIoTServerClientInfo(client);
            }
        }

        private Task ValidateConnection(ValidatingConnectionEventArgs e)
        {
            if (!_users.IsEmpty && !(e.UserName != null && _users.TryGetValue(e.UserName, out string pwd) && pwd == (e.Password ?? "")))
                e.ReasonCode = MqttConnectReasonCode.BadUserNameOrPassword;
            return Task.CompletedTask;
        }

        /// <summary>
        /// A client certificate is optional; one that is sent must chain to the configured CA.
        /// </summary>
        private static bool ValidateClientCertificate(X509Certificate certificate, SslPolicyErrors errors, X509Certificate2 ca)
        {
            if (certificate == null || errors == SslPolicyErrors.None)
                return true;
            if (ca == null)
                return false;
            using var chain = new X509Chain();
            chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
            chain.ChainPolicy.CustomTrustStore.Add(ca);
            chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            using var cert = new X509Certificate2(certificate);
            return chain.Build(cert);
        }

        private static IPAddress GetAddress(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
                return IPAddress.Any;
            if (IPAddress.TryParse(name, out IPAddress address))
                return address;
            var addresses = Dns.GetHostAddresses(name);
            return addresses.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork) ?? addresses.First();
        }
    }
}
