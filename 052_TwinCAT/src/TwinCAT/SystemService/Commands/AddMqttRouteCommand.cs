#pragma warning disable IDE0090 // Vereinfachen von "new(...)" => necessary for tight coupling
#pragma warning restore IDE0090 // 'new' expression can be simplified
#pragma warning disable CS8618, CS8603

using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Net;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;
using TwinCAT.Ads;
using TwinCAT.Ads.Configuration;
using TwinCAT.Core;
using TwinCAT.Network;
using TwinCAT.PlugInFramework;
using TwinCAT.Router.Commands;
using TwinCAT.Services;
using TwinCAT.SystemService.IO;

namespace TwinCAT.SystemService.Commands
{
    /// <summary>
    /// Add a mqtt route to target from configuration.
    /// </summary>
    public class AddMqttRouteCommand : SystemServiceCommand
    {
        /// <summary>
        /// The receiver of the route config
        /// </summary>
        protected IRoute dest;

        /// <summary>
        /// Mqtt route to establish
        /// </summary>
        private MqttConfig _mqttConfig;

        /// <summary>
        /// Ads session to target system
        /// </summary>
        private AdsSession? _session;

        /// <summary>
        /// Xml Tags
        /// </summary>
        private const string REMOTE_CONNECTIONS = "TcConfig/RemoteConnections";

        /// <summary>
        /// MQTT Tag
        /// </summary>
        private const string MQTT_TAG = "Mqtt";
        /// <summary>
        /// Starts at the maximum and is replaced in every constructor by the communication service
        /// timeout, so the maximum only lasts until construction ends. The Timeout property can
        /// override it later.
        /// </summary>
        private TimeSpan _communicationTimeout = TimeSpan.MaxValue;

        /// <summary>
        /// The anonymous credentials needed to connect to the route device
        /// </summary>
        protected Credentials routeCred = Credentials.Empty;

        /// <summary>
        /// Initializes a new instance of the <see cref="AddMqttRouteCommand" /> class.
        /// </summary>
        /// <param name="mqttConfiguration"></param>
        /// <param name="destinationSystem">The destination system.</param>
        /// <param name="context">The context.</param>
        /// <exception cref="System.ArgumentNullException">mqttConfiguration</exception>
        public AddMqttRouteCommand(MqttConfig mqttConfiguration, IRoute destinationSystem, SystemServiceContext context)
            : base(nameof(AddMqttRouteCommand), context)
        {
            // The value is null-checked, but the stored config is not validated here: address,
            // topic and security settings are taken as given.
            mqttConfiguration = mqttConfiguration ?? throw new ArgumentNullException(nameof(mqttConfiguration));
            _communicationTimeout = GetCommunicationService().CommunicationTimeout;

            dest = destinationSystem;
            _mqttConfig = mqttConfiguration;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="AddMqttRouteCommand" /> class.
        /// </summary>
        /// <param name="address">Mqtt address</param>
        /// <param name="port">Mqtt port</param> 
        /// <param name="topic">Mqtt topic</param>
        /// <param name="destinationSystem">The destination system.</param>
        /// <param name="context">The context.</param>
        /// <exception cref="System.ArgumentNullException">address</exception>
        public AddMqttRouteCommand(string address, int? port, string topic, IRoute destinationSystem, SystemServiceContext context)
            : base(nameof(AddMqttRouteCommand), context)
        {
            // Rejects both null and empty addresses. Address plus port is the key used to find
            // duplicates and to locate the route for removal.
            if (string.IsNullOrEmpty(address))
            {
                throw new ArgumentNullException(nameof(address));
            }
            _communicationTimeout = GetCommunicationService().CommunicationTimeout;

            dest = destinationSystem;

            // no security
            _mqttConfig = new MqttConfig(address, port, topic, null, null);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="AddMqttRouteCommand" /> class.
        /// </summary>
        /// <param name="address">Mqtt address</param>
        /// <param name="port">Mqtt port</param>
        /// <param name="topic">Mqtt topic</param>
        /// <param name="destinationSystem">The destination system.</param>
        /// <param name="ca">The ca.</param>
        /// <param name="cert">The cert.</param>
        /// <param name="key">The key.</param>
        /// <param name="context">The context.</param>
        /// <exception cref="System.ArgumentNullException">
        /// address or ca or cert or key
        /// </exception>
        public AddMqttRouteCommand(string address, int? port, string topic, IRoute destinationSystem, string[] ca, string cert, string key, SystemServiceContext context)
            : base(nameof(AddMqttRouteCommand), context)
        {
            if (string.IsNullOrEmpty(address))
            {
                throw new ArgumentNullException(nameof(address));
            }
            // At least one CA is required because checkExistanceAsync reads ca[0] without a length
            // check. An empty array would fail there with an index error instead of an argument
            // error.
            if (ca == null || ca.Length == 0)
            {
                throw new ArgumentNullException(nameof(ca));
            }

            if (string.IsNullOrEmpty(cert))
            {
                throw new ArgumentNullException(nameof(cert));
            }

            if (string.IsNullOrEmpty(key))
            {
                throw new ArgumentNullException(nameof(key));
            }

            _communicationTimeout = GetCommunicationService().CommunicationTimeout;

            dest = destinationSystem;

            // security
            var tlsConfiguration = new TlsConfig(ca, cert, key, null, null, null, null);
            // Passing a TLS config selects SecurityType.TLS. On execution, the CA, cert and key
            // files are then checked on the target before the route file is touched.
            _mqttConfig = new MqttConfig(address, port, topic, null, tlsConfiguration);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="AddMqttRouteCommand" /> class.
        /// </summary>
        /// <param name="address">Mqtt address</param>
        /// <param name="port">Mqtt port</param>
        /// <param name="topic">Mqtt topic</param>
        /// <param name="destinationSystem">The destination system.</param>
        /// <param name="userName">The user name.</param>
        /// <param name="pwd">The Password</param>
        /// <param name="caseSensitive">if set to <c>true</c> [case sensitive].</param>
        /// <param name="context">The context.</param>
        /// <exception cref="System.ArgumentNullException">
        /// address
        /// or
        /// userName or
        /// pwd
        /// </exception>
        public AddMqttRouteCommand(string address, int? port, string topic, IRoute destinationSystem, string userName, SecureString pwd, bool? caseSensitive, SystemServiceContext context)
            : base(nameof(AddMqttRouteCommand), context)
        {
            if (string.IsNullOrEmpty(address))
            {
                throw new ArgumentNullException(nameof(address));
            }

            if (string.IsNullOrEmpty(userName))
            {
                throw new ArgumentNullException(nameof(userName));
            }

            if (pwd == null)
            {
                throw new ArgumentNullException(nameof(pwd));
            }

            _communicationTimeout = GetCommunicationService().CommunicationTimeout;

            dest = destinationSystem;

            // User(Clear Text) Security
            bool identityCase = false;
            // A null caseSensitive becomes false, so the stored user config always carries an
            // explicit flag.
            if (caseSensitive.HasValue)
            {
                identityCase = caseSensitive.Value;
            }

            var userConfiguration = new UserSecurityConfig(userName, pwd, identityCase);
            // The password stays a SecureString inside UserSecurityConfig. It is written to the
            // route file in plain text only when the XML element is built.
            _mqttConfig = new MqttConfig(address, port, topic, null, userConfiguration);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="AddMqttRouteCommand" /> class.
        /// </summary>
        /// <param name="address">Mqtt address</param>
        /// <param name="port">Mqtt port</param>
        /// <param name="topic">Mqtt topic</param>
        /// <param name="destinationSystem">The destination system.</param>
        /// <param name="identity">Identity string</param>
        /// <param name="preSharedKey">PreSharedKey as string.</param>
        /// <param name="context">The context.</param>
        /// <exception cref="System.ArgumentNullException">
        /// address
        /// or identity
        /// or preSharedKey
        /// </exception>
        public AddMqttRouteCommand(string address, int? port, string topic, IRoute destinationSystem, string identity, string preSharedKey, SystemServiceContext context)
            : base(nameof(AddMqttRouteCommand), context)
        {
            if (string.IsNullOrEmpty(address))
            {
                throw new ArgumentNullException(nameof(address));
            }

            if (string.IsNullOrEmpty(identity))
            {
                throw new ArgumentNullException(nameof(identity));
            }

            if (string.IsNullOrEmpty(preSharedKey))
            {
                throw new ArgumentNullException(nameof(preSharedKey));
            }
            _communicationTimeout = GetCommunicationService().CommunicationTimeout;

            dest = destinationSystem;

            // PSK security
            var pskConfiguration = new PskConfig(identity, null, preSharedKey);
            // The key is passed as a string. addPreSharedKey later writes it Base64-encoded over
            // its UTF-8 bytes.
            _mqttConfig = new MqttConfig(address, port, topic, null, pskConfiguration);
        }

        /// <summary>
        /// Gets the destination.
        /// </summary>
        /// <value>The destination.</value>
        public IRoute Destination => dest;

        /// <summary>
        /// Gets or sets the timeout.
        /// </summary>
        /// <value>The timeout.</value>
        public TimeSpan Timeout { get { return _communicationTimeout; } set { _communicationTimeout = value; } }

        /// <summary>
        /// Mqtt route
        /// </summary>
        /// <value>The Link.</value>
        public MqttConfig MqttRoute => _mqttConfig;

        /// <summary>
        /// Prepares the processing by creating the session to the target system.
        /// </summary>
        /// <param name="mode">The mode.</param>
        /// <param name="progress">The progress.</param>
        protected override void OnProcessingPrepare(CommandAction mode, IProgressProvider? progress)
        {
            SystemServiceModule.Trace.TraceVerbose($"{Name} Preparing");
            // The session is addressed to the system service port of the destination and owned by
            // this command. OnProcessingCleanUp removes every session owned by this command, so
            // this one is not disposed separately.
            _session = SingletonPlugIn<CommunicationService>
                       .GetInstanceOrThrow()
                       .EnsureSessions()
                       .CreateSession(new AmsAddress(dest.NetId, AmsPort.SystemService), this);
            
            base.OnProcessingPrepare(mode, progress);
        }

        /// <summary>
        /// Cleans up the processing by removing the owned sessions.
        /// </summary>
        /// <param name="action">The action.</param>
        /// <param name="progress">The progress.</param>
        protected override void OnProcessingCleanUp(CommandAction action, IProgressProvider? progress)
        {
            SystemServiceModule.Trace.TraceVerbose($"{Name} Cleanup.");
            // Clears the session reference so no later call on this instance can use a connection
            // that has been removed.
            SingletonPlugIn<CommunicationService>.GetInstanceOrThrow().EnsureSessions().RemoveOwned(this);
            _session = null;

            base.OnProcessingCleanUp(action, progress);
        }

        /// <summary>
        /// Executes the adding of the mqtt route to the configured device.
        /// </summary>
        /// <param name="progress">The progress callback. Can be <see langword="null"/>.</param>
        /// <param name="cancel">A cancellation token used to observe cancellation requests.</param>
        /// <returns>true if succeeded.</returns>
        protected override async Task<bool> OnExecuteAsync(IProgressProvider? progress, CancellationToken cancel)
        {
            try
            {
                // Only online targets are accepted here. Undo uses the weaker IsReachable check
                // instead.
                if (!systemService.IsOnline(dest))
                {
                    throw new TargetNotConnectedException(dest.NetId);
                }

                SystemServiceModule.Trace.TraceInformation(Description);
                await addMqttRouteAsync(dest, _mqttConfig, cancel).ConfigureAwait(false);
                SetSucceeded();
            }
            catch (Exception ex)
            {
                SystemServiceModule.Trace.TraceError(ex);
                throw;
            }
            finally
            {
                // Progress is forced to 100 on failure as well as on success, so callers never see
                // a stalled bar.
                if (progress != null) progress.ProgressPercentage = 100;
            }

            return IsSucceeded;
        }

        /// <summary>
        /// Checks for existance of needed certificate files.
        /// </summary>
        /// <param name="route">The route.</param>
        /// <param name="connection">The connection.</param>
        /// <param name="ca">The ca.</param>
        /// <param name="cert">The cert.</param>
        /// <param name="key">The key.</param>
        /// <param name="cancel">The cancel.</param>
        /// <returns>System.Threading.Tasks.Task.</returns>
        /// <exception cref="TwinCAT.SystemService.Commands.FileNotFoundTargetException">
        /// </exception>
        private async Task checkExistanceAsync(IRoute route, IAdsConnection connection, string[] ca, string cert, string key, CancellationToken cancel)
        {
            var remoteIO = new RemoteIO(connection, null);

            // CA certificates
            var ca1 = await remoteIO.ExistAsync(StandardDirectory.Generic, ca[0], cancel).ConfigureAwait(false);
            ca1.ThrowOnError();
            if (!ca1.Value)
            {
                throw new FileNotFoundTargetException(route, StandardDirectory.Generic, ca[0]);
            }

            // client certificate
            if (cert != null)
            {
                var cert1 = await remoteIO.ExistAsync(StandardDirectory.Generic, cert, cancel).ConfigureAwait(false);
                cert1.ThrowOnError();
                if (!cert1.Value)
                {
                    throw new FileNotFoundTargetException(route, StandardDirectory.Generic, cert);
                }
            }

            // private key
            if (key != null)
            {
                var key1 = await remoteIO.ExistAsync(StandardDirectory.Generic, key, cancel).ConfigureAwait(false);
                key1.ThrowOnError();
                if (!key1.Value)
                {
                    throw new FileNotFoundTargetException(route, StandardDirectory.Generic, key);
                }
            }
        }

        /// <summary>   Add mqtt route. </summary>
        /// <exception cref="ApplicationException">    Cannot create Mqtt route. </exception>
        /// <exception cref="NotSupportedException">   Security type not supported. </exception>
        /// <param name="destination">      The destination. </param>
        /// <param name="mqttConfig">       The mqtt configuration.</param>
        /// <param name="cancel">           A cancellation token used to observe cancellation requests.</param>
        /// <returns>   An asynchronous task. </returns>
        private async Task addMqttRouteAsync(IRoute destination, MqttConfig mqttConfig, CancellationToken cancel)
        {
            if (mqttConfig.Security == SecurityType.TLS)
            {
                var tlsConfig = mqttConfig.Tls;
                // The file check runs before the route file is downloaded. A missing certificate
                // therefore aborts before any change is made on the target.
                await checkExistanceAsync(dest, _session.GetConnectionOrThrow(), tlsConfig.CA, tlsConfig.Cert, tlsConfig.Key, cancel).ConfigureAwait(false);
            }

            // fetch the complete configuration file.
            var download = new DownloadStaticRoutesCommand(destination.NetId, Context);
            var result = await download.ExecuteAsync(cancel).ConfigureAwait(false);
            // The transferred byte count is read but not used further here.
            var totalBytes = download.TransferredBytes;
            download.ThrowOnError();
            var doc = download.Result;

            // This already inserts the new Mqtt element into the downloaded document. The security
            // children below are appended to that same live element before the upload.
            var mqtt = createMqttRoot(mqttConfig.Address, mqttConfig.Port, mqttConfig.Topic, doc);
            if (mqtt == null)
            {
                throw new ApplicationException("Cannot create Mqtt route!");
            }

            // Each security branch reads the instance field _mqttConfig, while the address and TLS
            // data come from the mqttConfig parameter. Both refer to the same object only when
            // this method is called with the field.
            switch (mqttConfig.Security)
            {
                case SecurityType.TLS:
                    // tls
                    var tls = mqttConfig.Tls;
                    addCertificate(mqtt, tls.CA, tls.Cert, tls.Key);
                    break;

                case SecurityType.PSK:
                    // Add PSK with clear text user key
                    if (!string.IsNullOrEmpty(_mqttConfig.Psk.Identity) && !string.IsNullOrEmpty(_mqttConfig.Psk.Key))
                    {
                        addPreSharedKey(mqtt, _mqttConfig.Psk.Identity, _mqttConfig.Psk.Key);
                    }
                    else if (!string.IsNullOrEmpty(_mqttConfig.Psk.Identity) && !string.IsNullOrEmpty(_mqttConfig.Psk.Password))
                    {
                        var pwd = new SecureString();
                        var pwdString = _mqttConfig.Psk.Password;
                        for (int i = 0; i < pwdString.Length; i++)
                        {
                            var c = pwdString[i];
                            pwd.AppendChar(c);
                        }

                        addIdentity(mqtt, _mqttConfig.Psk.Identity, pwd, _mqttConfig.Psk.IdentityCaseSensitive);
                    }
                    break;

                case SecurityType.User:
                    var secStr = new SecureString();
                    // With no user name, the User and Pwd elements are skipped entirely. With a
                    // user but no password, an empty Pwd element is still written.
                    if (string.IsNullOrEmpty(_mqttConfig.User))
                        break;
                    if (!string.IsNullOrEmpty(_mqttConfig.Password))
                    {
                        var str = _mqttConfig.Password;
                        for (int i = 0; i < str.Length; i++)
                        {
                            var s = str[i];
                            secStr.AppendChar(s);
                        }
                    }

                    addUser(mqtt, mqttConfig.User, secStr);
                    break;

                default:
                    throw new NotSupportedException();

                case SecurityType.None:
                    break;
            }

            // The full document is re-serialized and uploaded, replacing the target's static route
            // file as a whole, not just the new route.
            result = await uploadStaticRoutesAsync(destination, doc, result, cancel).ConfigureAwait(false);
        }

        /// <summary>   Add the TLS certificates to the mqtt route. </summary>
        /// <param name="mqtt">The mqtt element.</param>
        /// <param name="ca2">The ca2.</param>
        /// <param name="cert2">The cert2.</param>
        /// <param name="key2">The key2.</param>
        private void addCertificate(XElement mqtt, string[] ca2, string cert2, string key2)
        {
            var tlsElement = new XElement("Tls");

            // One Ca element is written per entry, in array order, ahead of Cert and Key.
            var caElements = new XElement[ca2.Length];
            for (int i = 0; i < ca2.Length; i++)
            {
                caElements[i] = new XElement("Ca", ca2[i]);
            }

            var certElement = new XElement("Cert", cert2);
            var keyElement = new XElement("Key", key2);
            tlsElement.Add(caElements, certElement, keyElement);
            mqtt.Add(tlsElement);
        }

        /// <summary>   Add the pre shared key to the mqtt route. </summary>
        /// <param name="mqtt">The mqtt element.</param>
        /// <param name="identity">The identity.</param>
        /// <param name="preSharedKeyAsString">PSK as string.</param>
        private void addPreSharedKey(XElement mqtt, string identity, string preSharedKeyAsString)
        {
            // Example: a key string "ab" becomes UTF-8 bytes 0x61 0x62, which is written as
            // "YWI=".
            var preSharedKey = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(preSharedKeyAsString));

            var pskElement = new XElement("Psk");
            var identityElement = new XElement("Identity", identity);
            pskElement.Add(identityElement);
            var keyElement = new XElement("Key", preSharedKey);
            pskElement.Add(keyElement);
            mqtt.Add(pskElement);
        }

        /// <summary>   Add the PSK identity to the mqtt route. </summary>
        /// <param name="mqtt">The mqtt element.</param>
        /// <param name="identity">The identity.</param>
        /// <param name="password">The password.</param>
        /// <param name="caseSensitive">Case sensitive.</param>
        private void addIdentity(XElement mqtt, string identity, SecureString password, bool? caseSensitive)
        {
            var pskElement = new XElement("Psk");

            var identityElement = new XElement("Identity", identity);
            pskElement.Add(identityElement);

            // The password is decrypted and stored as clear text inside the Pwd element.
            var pwdElement = new XElement("Pwd", password.UseDecryptedSecureString(u => string.Copy(u)));

            if (caseSensitive.HasValue)
            {
                // The case-sensitivity flag is written as an attribute on Pwd, not on Identity. If
                // it is null, the attribute is omitted.
                var pwdAttribute = new XAttribute("IdentityCaseSensitive", caseSensitive);
                pwdElement.Add(pwdAttribute);
            }

            pskElement.Add(pwdElement);
            mqtt.Add(pskElement);
        }

        /// <summary>   Add the user to the mqtt route. </summary>
        /// <param name="mqtt">The mqtt element.</param>
        /// <param name="userName">The user name.</param>
        /// <param name="password">The password.</param>
        private void addUser(XElement mqtt, string userName, SecureString? password)
        {
            var user = new XElement("User", userName);
            XElement? pwd = null;
            if (password != null)
            {
                pwd = new XElement("Pwd", password.UseDecryptedSecureString(u => string.Copy(u)));
            }

            mqtt.Add(user);
            if (password != null)
            {
                mqtt.Add(pwd);
            }
        }

        /// <summary>   Upload static routes. </summary>
        /// <param name="destination">  Destination for the. </param>
        /// <param name="doc">          The document. </param>
        /// <param name="result">       The result. </param>
        /// <param name="cancel">       A cancellation token used to observe cancellation requests.</param>
        /// <returns>   An asynchronous result that yields the static routes. </returns>
        private async Task<CommandResult> uploadStaticRoutesAsync(IRoute destination, XDocument doc, CommandResult result, CancellationToken cancel)
        {
            using var memoryStream = new MemoryStream();
            // Written as indented UTF-8. The stream position is left at the end after Flush, and
            // UploadStaticRoutesCommand receives it in that state.
            var writer = new XmlTextWriter(memoryStream, System.Text.Encoding.UTF8)
            {
                Formatting = Formatting.Indented
            };
            doc.WriteTo(writer);
            writer.Flush();

            var upload = new UploadStaticRoutesCommand(destination.NetId, memoryStream, Context);
            result = await upload.ExecuteAsync(cancel).ConfigureAwait(false);

            // Only success is recorded here. On failure the upload's own error is thrown.
            if (result.Succeeded())
            {
                SetSucceeded();
            }
            else
            {
                upload.ThrowOnError();
            }

            return result;
        }

        #region XML

        /// <summary>   Create the Mqtt route at the configuration root document. </summary>
        /// <param name="address">      address info. </param>
        /// <param name="port">         port info. </param>
        /// <param name="topic">        topic info. </param>
        /// <param name="doc">          The doc. </param>
        /// <returns>   An XElement. </returns>
        private static XElement? createMqttRoot(string address, int? port, string topic, XDocument doc)
        {
            // The path is relative to the document, so the root element must be TcConfig. If
            // RemoteConnections is missing, null is returned and the caller reports that the route
            // cannot be created.
            var remoteConns = doc.XPathSelectElement(REMOTE_CONNECTIONS);

            XElement? mqtt = null;

            if (remoteConns != null)
            {
                var connections = remoteConns.XPathSelectElements(MQTT_TAG);
                var existing = remoteConns.Elements(MQTT_TAG).Elements("Address")
                    .FirstOrDefault(a => (string?)a.Attribute("Port") == port?.ToString() && a.Value == address);
                if (existing != null)
                {
                    throw new ErrorException($"A MQTT Route 'Address:{address}, Port:{port}' already exists. Cannot add!");
                }

                mqtt = new XElement(MQTT_TAG);

                var addressElement = new XElement("Address", address);
                if (port.HasValue)
                {
                    // Without a port, no Port attribute is written, and the duplicate lookup then
                    // expects it to be absent.
                    addressElement.Add(new XAttribute("Port", port.ToString()));
                }

                mqtt.Add(addressElement);

                var topicElement = new XElement("Topic", topic);
                mqtt.Add(topicElement);

                remoteConns.Add(mqtt);
            }

            return mqtt;
        }

        #endregion XML

        /// <summary>
        /// Implements the undo.
        /// </summary>
        /// <param name="progress">The progress interface reference. Can be <see langword="null"/>.</param>
        /// <param name="cancel">A cancellation token used to observe cancellation requests.</param>
        /// <exception cref="TargetNotConnectedException"></exception>
        protected override async Task<bool> OnUndoAsync(IProgressProvider? progress, CancellationToken cancel)
        {
            // NullProgress lets the finally block set progress without a null check.
            if (progress == null)
            {
                progress = new NullProgress();
            }

            try
            {
                if (!systemService.IsReachable(dest))
                {
                    throw new TargetNotConnectedException(dest.NetId);
                }

                SystemServiceModule.Trace.TraceInformation(Description);

                var routes = new List<MqttConfig>();
                // Undo removes exactly the route this command added, looked up by address and
                // port, and does not compare security settings.
                routes.Add(_mqttConfig);

                var result = await removeMqttRouteAsync(dest, routes, Context, progress, cancel).ConfigureAwait(false);
                if (result.Succeeded())
                {
                    SetSucceeded();
                }
            }
            catch (Exception ex)
            {
                SystemServiceModule.Trace.TraceError(ex);
                throw;
            }
            finally
            {
                progress.ProgressPercentage = 100;
            }

            return IsSucceeded;
        }

        /// <summary>
        /// Removes the Mqtt route command.
        /// </summary>
        /// <param name="destination">Destination system</param>
        /// <param name="routeInfos">Mqtt route to remove</param>
        /// <param name="context">Context for command execution.</param>
        /// <param name="progress">The progress.</param>
        /// <param name="cancel">Cancellation handler.</param>
        /// <returns>CommandResult.</returns>
        /// <exception cref="ApplicationException">Cannot remove Mqtt route!</exception>
        internal static async Task<CommandResult> removeMqttRouteAsync(IRoute destination, IList<MqttConfig> routeInfos, SystemServiceContext context, IProgressProvider? progress, CancellationToken cancel)
        {
            // fetch the complete configuration file.
            var download = new DownloadStaticRoutesCommand(destination.NetId, context);
            var result = await download.ExecuteAsync(progress?.GetSubProgress(45), cancel).ConfigureAwait(false);
            var totalBytes = download.TransferredBytes;
            if (result.Succeeded())
            {
                var doc = download.Result;

                var remoteConnections = doc.XPathSelectElement(REMOTE_CONNECTIONS);
                var p = progress?.GetSubProgress(10);

                if (remoteConnections == null)
                {
                    throw new ApplicationException("Cannot remove MQTT Route!");
                }

                var connections = remoteConnections.XPathSelectElements(MQTT_TAG);

                // A missing Port attribute stands for MqttConfig's default port 1883, as
                // MqttConfig reads it, so a route without a port is found again here.
                Func<MqttConfig, XElement?> findDescription = (MqttConfig routeInfo) =>
                {
                    XElement node = null;
                    XElement details = null;

                        details = remoteConnections.Elements(MQTT_TAG).Elements("Address")
                            .FirstOrDefault(a => ((string?)a.Attribute("Port") ?? "1883") == routeInfo.Port.ToString() && a.Value == routeInfo.Address);
                        if (details != null)
                        {
                            node = details.Parent;
                        }

                    return node;
                };
                // All routes are checked before any is removed. One missing route aborts the call,
                // and the file is left unchanged on the target.
                foreach (var routeInfo in routeInfos)
                {
                    if (findDescription(routeInfo) == null)
                    {
                        throw new ErrorException("Mqtt route " + routeInfo.ToString() + " not found. Cannot remove!");
                    }
                }

                foreach (var routeInfo in routeInfos)
                {
                    // Looked up again on the current document: a route listed twice is removed
                    // once, and the second lookup returns null.
                    var connection = findDescription(routeInfo);
                    if (connection != null)
                    {
                        connection.Remove();
                    }
                }

                if (p != null)
                {
                    p.SetProgress(100, "Mqtt Routes removed.");
                }

                using var memoryStream = new MemoryStream();
                var writer = new XmlTextWriter(memoryStream, System.Text.Encoding.UTF8)
                {
                    Formatting = Formatting.Indented
                };
                doc.WriteTo(writer);
                writer.Flush();

                var upload = new UploadStaticRoutesCommand(destination.NetId, memoryStream, context);
                // The upload receives all progress not yet assigned to the 45 percent download and
                // 10 percent edit parts.
                result = await upload.ExecuteAsync(progress?.GetAvailableSubProgress(), cancel).ConfigureAwait(false);
                upload.ThrowOnError();
                if (progress != null)
                {
                    progress.ProgressPercentage = 100;
                }
            }
            else
            {
                download.ThrowOnError();
            }

            return result;
        }

        /// <summary>
        /// Reads the mqtt routes of the destination asynchronously.
        /// </summary>
        /// <param name="destination">The destination.</param>
        /// <param name="context">The context.</param>
        /// <param name="progress">The progress.</param>
        /// <param name="cancel">Cancellation handler.</param>
        /// <returns>The list of mqtt routes.</returns>
        internal static async Task<List<MqttConfig>> getMqttRoutesAsync(IRoute destination, SystemServiceContext context, IProgressProvider? progress, CancellationToken cancel)
        {
            var routeInfos = new List<MqttConfig>();

            // query the remote route info
            var command = new GetRemoteConnectionsCommand(destination.NetId, new TwinCAT.Router.RouterCommandContext());
            // Reads the router's reported connections, not the static route file, so trusted
            // connections are included as well as static ones.
            var result = await command.ExecuteAsync(progress?.GetSubProgress(45), cancel).ConfigureAwait(false);
            command.ThrowOnError();
            if (result.Succeeded())
            {
                if (command.Result.StaticConnections.Mqtt != null)
                {
                    foreach (var remote in command.Result.StaticConnections.Mqtt)
                    {
                        routeInfos.Add(remote);
                    }
                }

                // Trusted connections are listed after static ones. The same route can appear in
                // both and is not de-duplicated.
                foreach (var routerConfig in command.Result.TrustedConnections)
                {
                    if (routerConfig.Mqtt != null)
                    {
                        foreach (var remote in routerConfig.Mqtt)
                        {
                            routeInfos.Add(remote);
                        }
                    }
                }
            }

            return routeInfos;
        }

        #region NicResolver

        /// <summary>
        /// Gets the nic resolver.
        /// </summary>
        /// <value>
        /// The nic resolver.
        /// </value>
        private IIPResolverService NicResolver
            => SingletonPlugIn<IPResolverService>.Instance;

        /// <summary>Resolves the host name.</summary>
        /// <param name="route">    Target route. </param>
        /// <param name="hostName"> Name of the host. </param>
        /// <returns>   True if it succeeds, false if it fails. </returns>
        protected bool resolveHostName(IRouteAddressed route, [NotNullWhen(true)] out string hostName)
        {
            var result = false;
            hostName = null;

            if (NicResolver != null)
            {
                result = NicResolver.ResolveHostName(route, out hostName);
            }

            return result;
        }

        /// <summary>Gets the best destination nic.</summary>
        /// <param name="exe">          The executing nic id. </param>
        /// <param name="dest">         Destination for the. </param>
        /// <param name="route">        Target for the. </param>
        /// <param name="bestDestNic">  [out] The best destination nic. </param>
        /// <param name="targetNic">    [out] The target nic. </param>
        /// <returns>   True if it succeeds, false if it fails. </returns>
        protected bool resolveDestinationNic(AmsNetId exe, IRoute dest, IRouteAddressed route, [NotNullWhen(true)] out NICInfo bestDestNic, [NotNullWhen(true)] out NICInfo targetNic)
        {
            var result = false;
            targetNic = null;
            bestDestNic = null;
            IPAddress? target = null;

            if (NicResolver != null)
            {
                result = NicResolver.ResolveBestInterface(dest.NetId, route, out bestDestNic, out target);
            }

            if (result)
            {
                targetNic = new NICInfo(target, bestDestNic.Mask);
            }

            return result;
        }

        #endregion NicResolver

        /// <summary>Gets or sets the route credentials.</summary>
        /// <value>The route credentials.</value>
        public Credentials RouteCredentials
        { get => routeCred; set => routeCred = value; }

        /// <summary>Gets the i p address asynchronous.</summary>
        /// <param name="client">   The client. </param>
        /// <param name="hostName"> Name of the host. </param>
        /// <param name="cancel">   A cancellation token used to observe cancellation requests.</param>
        /// <returns>   The IP adress found. </returns>
        private async Task<IPAddress?> getIPAddressAsync(AdsConnection client, string hostName, CancellationToken cancel)
        {
            // The host name is sent as the write data of a read/write request. The first 4 bytes
            // of the reply are taken as the IPv4 address.
            var ro = AdsEncoding.GetBytes(hostName, true);
            IPAddress? ip = null;
            try
            {
                ResultReadWriteBytes result;
                using (new AdsTimeoutSetter(client, _communicationTimeout))
                {
                    result = await client.ReadWriteAsync(701u, 4u, 4, ro, cancel).ConfigureAwait(false);
                }
                result.ThrowOnError();
                ip = getIPAddress(result.Data.Span.Slice(0, 4));
            }
            catch (Exception e)
            {
                SystemServiceModule.Trace.TraceError("AddRouteCommand.getIPAddress()", e);
                throw;
            }

            return ip;
        }

        /// <summary>Gets the IP address.</summary>
        /// <param name="b">    The byte array to convert. </param>
        /// <returns>The ip address.</returns>
        private IPAddress getIPAddress(byte[] b)
        {
            // Uses host byte order from BitConverter. The span overload below always reads
            // little-endian.
            return new IPAddress(BitConverter.ToUInt32(b, 0));
        }

        /// <summary>Gets the IP address.</summary>
        /// <param name="span">    The byte array to convert. </param>
        /// <returns>The ip address.</returns>
        private IPAddress getIPAddress(ReadOnlySpan<byte> span)
        {
            return new IPAddress(BinaryPrimitives.ReadUInt32LittleEndian(span));
        }
    }
}
