/*
 * Builds the router settings object that wraps one RouterConfig under the AmsRouter property,
 * either as a default from the machine name and a discovered NetId or through the setters. Align
 * copies its protocol and loopback endpoint values into the static AmsConfiguration settings, so
 * it changes process-wide state rather than anything on this instance.
 */
using System;
using System.ComponentModel;
using TwinCAT.Ams;

namespace TwinCAT.Ads.Configuration
{

    public class AmsRouterConfiguration
    {
        [EditorBrowsable(EditorBrowsableState.Never)]
        public AmsRouterConfiguration()
        {
        }

        /// <summary>
        /// Sub-section AmsRouter
        /// </summary>
        public RouterConfig AmsRouter { get; set; }

        public static AmsRouterConfiguration CreateDefault()
        {
            var routerConfig = new RouterConfig();
            routerConfig.Name = Environment.MachineName!;
            AmsNetId? netId = null;
            // The environment lookup wins. The configuration lookup is tried only when it fails,
            // and the fixed NetId below is used only if both leave netId null.
            if (!LocalNetIdResearcher.TryGetNetIdFromEnvironment(null, out netId))
            {
                LocalNetIdResearcher.TryGetNetIdFromConfiguration(null, out netId);
            }
            if (netId == null)
            {
                netId = new AmsNetId("1.1.1.1.1.1");
            }
            routerConfig.NetId = netId;
            var defaultConfig = new AmsRouterConfiguration();
            defaultConfig.AmsRouter = routerConfig;
            return defaultConfig;
        }


        [Obsolete("The AmsConfiguration object should be removed!")]
        public void Align()
        {
            if (this.AmsRouter != null)
            {
                RouterConfig cfg = this.AmsRouter;
                // None leaves the static protocol as it is, so an unset value never overrides it.
                if (cfg.ChannelProtocol != ChannelProtocol.None)
                {
                    AmsConfiguration.RouterProtocol = cfg.ChannelProtocol;
                }
                // The block is also entered for a non-default port with an empty LoopbackIP.
                // TryParse then fails on the empty or null text, so the address stays unchanged
                // and only the port is changed below.
                if (cfg.LoopbackPort != AmsConfiguration.DefaultRouterPort || !string.IsNullOrEmpty(cfg.LoopbackIP))
                {
                    System.Net.IPAddress? ipAddress = null;
                    System.Net.IPAddress.TryParse(cfg.LoopbackIP, out ipAddress);
                    if (ipAddress != null)
                    {
                        AmsConfiguration.RouterLoopbackEndPoint.Address = ipAddress;
                    }
                }

                if (cfg.LoopbackPort != AmsConfiguration.DefaultRouterPort)
                {
                    AmsConfiguration.RouterLoopbackEndPoint.Port = cfg.LoopbackPort;
                }
            }
        }
    }
}
