using System.ComponentModel;
using System.ComponentModel.Composition;
using System.Net.Sockets;
using TwinCAT.Ads;
using TwinCAT.Ads.Server;
using Microsoft.Extensions.Logging;

namespace TwinCAT.Ads.Server
{
    /// <summary>
    /// MEF metadata advertises TCP with SharedUserMode and AdsServer ports; hosts select this
    /// factory by these values.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    [Export(typeof(IAmsServerFactory))]
    [ExportMetadata("AmsServer", "Ams")]
    [ExportMetadata("AmsChannelProtocol", ChannelProtocol.Ads)]
    [ExportMetadata("AmsChannelPort", new ChannelPortType[] { ChannelPortType.UnixSocket, ChannelPortType.Loopback })]
    public class AmsServerNetFactory : IAmsServerFactory
    {
        public IAmsServer Create(Microsoft.Extensions.Configuration.IConfiguration configuration, Microsoft.Extensions.Logging.ILoggerFactory loggerFactory)
        {
            // Passes ChannelPortType.None rather than either exported port kind, so every
            // server built here gets the same port type regardless of which exported kind the host
            // matched.
            return new AmsServerNet(configuration, ChannelPortType.None, loggerFactory);
        }
    }
}
