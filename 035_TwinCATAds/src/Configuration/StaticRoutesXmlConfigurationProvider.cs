/*
 * Feeds the static routes XML into the Microsoft.Extensions.Configuration system. The builder
 * extension adds a source, the source creates a provider on each Build, and the provider's Load
 * asks StaticRoutesLoader for three kinds of RouterConfig: static, trusted and untrusted. Load
 * then flattens the local router settings and the trusted route and MQTT entries into
 * colon-separated keys under AmsRouter, and indexed keys such as
 * AmsRouter:RemoteConnections:0:Name let the binder rebuild arrays. Connection entries are merged
 * into separate trusted and untrusted lists, but only trusted routes and brokers reach the
 * key/value data.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;

namespace TwinCAT.Ads.Configuration
{

    /// <summary>
    /// Holds only the logger factory. Build returns a fresh provider each time the configuration
    /// builder builds, so no loaded data is shared between built configurations.
    /// </summary>
    public class StaticRoutesXmlConfigurationSource : IConfigurationSource
    {
        private ILoggerFactory _loggerFactory;

        public StaticRoutesXmlConfigurationSource(ILoggerFactory loggerFactory)
        {
            this._loggerFactory = loggerFactory;
        }

        public IConfigurationProvider Build(IConfigurationBuilder builder)
            => new StaticRoutesXmlConfigurationProvider(this._loggerFactory);
    }

    public class StaticRoutesXmlConfigurationProvider : ConfigurationProvider
    {
        ILoggerFactory? _loggerFactory = null;
        /// <summary>
        /// Stays null without a factory. Otherwise it is created once in the constructor.
        /// </summary>
        ILogger? _logger = null;
        /// <summary>
        /// Filled by each Load from the loader's three outputs. Static and trusted configs count as
        /// trusted, and untrusted ones go to separate lists.
        /// </summary>
        RouterConfig? _configStaticRoutes;
        RouterConfig[]? _configTrustedRoutes;
        RouterConfig[]? _configUntrustedRoutes;

        public StaticRoutesXmlConfigurationProvider() : this(null)
        {
        }

        public StaticRoutesXmlConfigurationProvider(ILoggerFactory? loggerFactory) : base()
        {
            this._loggerFactory = loggerFactory;
            if (loggerFactory != null)
            {
                this._logger = this._loggerFactory.CreateLogger<StaticRoutesXmlConfigurationProvider>();
            }
        }

        /// <summary>
        /// Rebuilt from scratch by buildConfigurations on every Load, so repeated loads never
        /// accumulate entries.
        /// </summary>
        private List<RouteConfig>? _trustedRoutes;
        private List<MqttConfig>? _trustedMqttBrokers;
        private List<RemoteServerConfig>? _trustedServers;
        private List<RemoteJsonConfig>? _trustedJsons;
        private List<RemoteEtherCATConfig>? _trustedEtherCATs;
        private List<RouteConfig>? _untrustedRoutes;
        private List<MqttConfig>? _untrustedMqttBrokers;
        private List<RemoteServerConfig>? _untrustedServers;
        private List<RemoteJsonConfig>? _untrustedJsons;
        private List<RemoteEtherCATConfig>? _untrustedEtherCATs;

        /// <summary>
        /// Exposes the trusted brokers from the last Load as a read-only wrapper, and is null until
        /// Load has run.
        /// </summary>
        public IList<MqttConfig>? MqttBrokers => this._trustedMqttBrokers?.AsReadOnly();

        /// <summary>
        /// Loads key/value pairs from the Xml configuration resource present in the AmsRouter folder.
        /// </summary>
        public override void Load()
        {
            // Clearing first lets Load run again without Data.Add throwing on keys from the
            // previous load, since Data is a dictionary.
            Data.Clear();
            // A null static config writes no local keys, and null trusted or untrusted arrays add
            // no entries.
            var ok = StaticRoutesLoader.LoadRoutesConfig(this._loggerFactory,
                out this._configStaticRoutes, out this._configTrustedRoutes, out this._configUntrustedRoutes);

            if (!string.IsNullOrEmpty(this._configStaticRoutes?.Name))
                Data.Add("AmsRouter:Name", this._configStaticRoutes.Name);

            // An empty NetId counts as absent, so no key is written and a value from an
            // earlier-added configuration source is not overridden.
            if (this._configStaticRoutes?.NetId != null && !this._configStaticRoutes.NetId.IsEmpty)
                Data.Add("AmsRouter:NetId", this._configStaticRoutes.NetId?.ToString() ?? string.Empty);

            // The null check on the lifted enum is true whenever a static config exists. Both
            // channel keys are then written, with None as the text when they are unset.
            if (this._configStaticRoutes?.ChannelProtocol != null)
                Data.Add("AmsRouter:ChannelProtocol", this._configStaticRoutes.ChannelProtocol.ToString());

            if (this._configStaticRoutes?.ChannelPortType != null)
                Data.Add("AmsRouter:ChannelPortType", this._configStaticRoutes.ChannelPortType.ToString());

            // The lifted comparison is false when the static config is null, and a port of 0 or
            // less writes no key; LoopbackPort below works the same way.
            if (this._configStaticRoutes?.TcpPort > 0)
                Data.Add("AmsRouter:TcpPort", this._configStaticRoutes.TcpPort.ToString());

            if (!string.IsNullOrEmpty(this._configStaticRoutes?.LoopbackIP))
                Data.Add("AmsRouter:LoopbackIP", this._configStaticRoutes.LoopbackIP);

            if (this._configStaticRoutes?.LoopbackPort > 0)
                Data.Add("AmsRouter:LoopbackPort", this._configStaticRoutes.LoopbackPort.ToString());

            if (!string.IsNullOrEmpty(this._configStaticRoutes?.LoopbackExternalSubnet))
                Data.Add("AmsRouter:LoopbackExternalSubnet", this._configStaticRoutes?.LoopbackExternalSubnet);

            // Must run before the loops below, which read the lists it fills.
            this.buildConfigurations();

            // Indexes start at 0 for each list and count up with no gaps, which the configuration
            // binder reads as array positions.
            int remoteCnt = 0;
            if (this._trustedRoutes != null)
            {
                foreach (var trustedRemoteRoute in this._trustedRoutes)
                {
                    Data.Add($"AmsRouter:RemoteConnections:{remoteCnt}:Name", trustedRemoteRoute.Name);
                    Data.Add($"AmsRouter:RemoteConnections:{remoteCnt}:Address", trustedRemoteRoute.Address);
                    Data.Add($"AmsRouter:RemoteConnections:{remoteCnt}:NetId", trustedRemoteRoute.NetId.ToString());
                    // Tls takes precedence: when it is set, any Psk on the same route is not
                    // written.
                    if (trustedRemoteRoute.Tls != null)
                    {
                        // The Tls and Psk keys sit beside the NetId key (as in RouteConfig), and an empty value marks
                        // which security kind is present.
                        Data.Add($"AmsRouter:RemoteConnections:{remoteCnt}:Tls", "");
                        if (trustedRemoteRoute.Tls.CA != null)
                        {
                            int caCnt = 0;
                            // Each CA and Crl entry gets its own index, so two CA entries become
                            // Tls:CA:0 and Tls:CA:1.
                            foreach (var tca in trustedRemoteRoute.Tls.CA)
                            {
                                Data.Add($"AmsRouter:RemoteConnections:{remoteCnt}:Tls:CA:{caCnt}", tca);
                                caCnt++;
                            }
                        }
                        if (trustedRemoteRoute.Tls.Crl != null)
                        {
                            int caCnt = 0;
                            foreach (var tca in trustedRemoteRoute.Tls.Crl)
                            {
                                Data.Add($"AmsRouter:RemoteConnections:{remoteCnt}:Tls:Crl:{caCnt}", tca);
                                caCnt++;
                            }
                        }
                        if (trustedRemoteRoute.Tls.Cert != null)
                        {
                            Data.Add($"AmsRouter:RemoteConnections:{remoteCnt}:Tls:Cert", trustedRemoteRoute.Tls.Cert);
                        }
                        if (trustedRemoteRoute.Tls.Key != null)
                        {
                            Data.Add($"AmsRouter:RemoteConnections:{remoteCnt}:Tls:Key", trustedRemoteRoute.Tls.Key);
                        }
                        if (trustedRemoteRoute.Tls.KeyPwd != null)
                        {
                            Data.Add($"AmsRouter:RemoteConnections:{remoteCnt}:Tls:KeyPwd", trustedRemoteRoute.Tls.KeyPwd);
                        }
                    }
                    else if (trustedRemoteRoute.Psk != null)
                    {
                        Data.Add($"AmsRouter:RemoteConnections:{remoteCnt}:Psk", "");
                        if (trustedRemoteRoute.Psk.Identity != null)
                        {
                            Data.Add($"AmsRouter:RemoteConnections:{remoteCnt}:Psk:Identity", trustedRemoteRoute.Psk.Identity);
                        }
                        if (trustedRemoteRoute.Psk.Key != null)
                        {
                            Data.Add($"AmsRouter:RemoteConnections:{remoteCnt}:Psk:Key", trustedRemoteRoute.Psk.Key);
                        }
                        if (trustedRemoteRoute.Psk.Password != null)
                        {
                            Data.Add($"AmsRouter:RemoteConnections:{remoteCnt}:Psk:Password", trustedRemoteRoute.Psk.Password);
                        }
                    }

                    remoteCnt++;
                }
            }

            // Reset so that MQTT indexes start at 0 regardless of how many routes were written.
            remoteCnt = 0;
            if (this._trustedMqttBrokers != null)
            {
                foreach (var trustedMqttBroker in this._trustedMqttBrokers)
                {
                    Data.Add($"AmsRouter:Mqtt:{remoteCnt}:Address", trustedMqttBroker.Address);
                    Data.Add($"AmsRouter:Mqtt:{remoteCnt}:Topic", trustedMqttBroker.Topic);
                    Data.Add($"AmsRouter:Mqtt:{remoteCnt}:Port", trustedMqttBroker.Port.ToString());
                    Data.Add($"AmsRouter:Mqtt:{remoteCnt}:Unidirectional", trustedMqttBroker.Unidirectional.ToString());
                    Data.Add($"AmsRouter:Mqtt:{remoteCnt}:NoRetain", trustedMqttBroker.NoRetain.ToString());
                    // Security picks which credential block is written, and the matching Tls or
                    // Psk object is dereferenced without a check. Other security types write
                    // neither block.
                    if (trustedMqttBroker.Security == SecurityType.TLS)
                    {
                        var tls = trustedMqttBroker.Tls!;
                        // Only the first CA entry is written, under a single non-indexed Tls:CA
                        // key, unlike the per-index CA keys of routes.
                        Data.Add($"AmsRouter:Mqtt:{remoteCnt}:Tls:CA", tls.CA[0]);
                        Data.Add($"AmsRouter:Mqtt:{remoteCnt}:Tls:Cert", tls.Cert!);
                        Data.Add($"AmsRouter:Mqtt:{remoteCnt}:Tls:Key", tls.Key!);
                        Data.Add($"AmsRouter:Mqtt:{remoteCnt}:Tls:Version", tls.Version!);
                    }
                    else if (trustedMqttBroker.Security == SecurityType.PSK)
                    {
                        var psk = trustedMqttBroker.Psk!;
                        Data.Add($"AmsRouter:Mqtt:{remoteCnt}:Psk:Identity", psk.Identity);
                        // Key is omitted when it is null or empty, while Identity is written
                        // unconditionally.
                        if (!string.IsNullOrEmpty(psk.Key))
                        {
                            Data.Add($"AmsRouter:Mqtt:{remoteCnt}:Psk:Key", psk.Key!);
                        }
                        // Password is written under its own Psk:Password key, as it is for routes,
                        // so Key and Password can both be set.
                        if (!string.IsNullOrEmpty(psk.Password))
                        {
                            Data.Add($"AmsRouter:Mqtt:{remoteCnt}:Psk:Password", psk.Password!.ToString());
                        }
                    }
                    remoteCnt++;
                }
            }
        }

        /// <summary>
        /// Replaces all ten lists, then merges. Static and trusted configs feed the trusted lists
        /// in that order, so static entries come first, and untrusted configs feed only the
        /// untrusted lists.
        /// </summary>
        private void buildConfigurations()
        {
            this._trustedRoutes = new();
            this._trustedMqttBrokers = new();
            this._trustedServers = new();
            this._trustedJsons = new();
            this._trustedEtherCATs = new();
            this._untrustedRoutes = new();
            this._untrustedMqttBrokers = new();
            this._untrustedServers = new();
            this._untrustedJsons = new();
            this._untrustedEtherCATs = new();
            if (this._configStaticRoutes != null)
            {
                addConfigurations(this._configStaticRoutes,
                    this._trustedRoutes, this._trustedMqttBrokers, this._trustedServers, this._trustedJsons, this._trustedEtherCATs);
            }
            if (this._configTrustedRoutes != null)
            {
                addConfigurations(this._configTrustedRoutes,
                    this._trustedRoutes, this._trustedMqttBrokers, this._trustedServers, this._trustedJsons, this._trustedEtherCATs);
            }
            if (this._configUntrustedRoutes != null)
            {
                addConfigurations(this._configUntrustedRoutes,
                    this._untrustedRoutes, this._untrustedMqttBrokers, this._untrustedServers, this._untrustedJsons, this._untrustedEtherCATs);
            }
        }

        /// <summary>
        /// Merges each config in array order through the single-config overload.
        /// </summary>
        private static void addConfigurations(RouterConfig[] configs,
            List<RouteConfig> routes,
            List<MqttConfig> mqtt,
            List<RemoteServerConfig> servers,
            List<RemoteJsonConfig> jsons,
            List<RemoteEtherCATConfig> etherCATs)
        {
            foreach (var cfg in configs)
            {
                addConfigurations(cfg, routes, mqtt, servers, jsons, etherCATs);
            }
        }

        private static void addConfigurations(RouterConfig config,
            List<RouteConfig> routes,
            List<MqttConfig> mqtt,
            List<RemoteServerConfig> servers,
            List<RemoteJsonConfig> jsons,
            List<RemoteEtherCATConfig> etherCATs)
        {
            // Null sections are skipped and duplicates are not removed, so the same route in two
            // configs appears twice.
            if (config.RemoteConnections != null)
                routes.AddRange(config.RemoteConnections);
            if (config.Mqtt != null)
                mqtt.AddRange(config.Mqtt);
            if (config.Server != null)
                servers.Add(config.Server);
            if (config.Json != null)
                jsons.AddRange(config.Json);
            if (config.EtherCAT != null)
                etherCATs.AddRange(config.EtherCAT);
        }


        /// <summary>
        /// Returns the immediate descendant configuration keys for a given parent path based on the 
        /// data of this <see cref="ConfigurationProvider"/>.
        /// </summary>
        /// <param name="earlierKeys">The child keys returned by the preceding providers for the same parent path.</param>
        /// <param name="parentPath">The parent path.</param>
        /// <returns>The child keys.</returns>
        public override IEnumerable<string> GetChildKeys(
            IEnumerable<string> earlierKeys,
            string? parentPath)
        {
            // Delegates unchanged to the base, which answers from Data.
            return base.GetChildKeys(earlierKeys, parentPath);
        }

        /// <summary>
        /// Tries to get a configuration value for the specified key at runtime.
        /// </summary>
        /// <param name="key">The key.</param>
        /// <param name="value">The value.</param>
        /// <returns>True if a value for the specified key was found, otherwise false.</returns>
        public override bool TryGet(string key, out string? value)
        {
            // Delegates to the base lookup, which matches keys in Data without regard to case.
            return base.TryGet(key, out value);
        }

    }

    public static class StaticRoutesXmlConfigurationBuilderExtension
    {
        /// <summary>
        /// A null factory passes through the source to the provider, which then creates no logger
        /// of its own.
        /// </summary>
        public static IConfigurationBuilder AddStaticRoutesXmlConfiguration(this IConfigurationBuilder builder, ILoggerFactory? logger)
        {
            return builder.Add(new StaticRoutesXmlConfigurationSource(logger!));
        }
    }
}
