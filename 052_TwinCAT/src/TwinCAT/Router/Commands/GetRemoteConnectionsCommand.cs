using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using TwinCAT.Ads;
using TwinCAT.Ads.Configuration;
using TwinCAT.Core;
using TwinCAT.SystemService.Commands;
using TwinCAT.SystemService.IO;

namespace TwinCAT.Router.Commands
{
    /// <summary>
    /// The connections a system's router is configured with: the static connections of its route
    /// configuration (StaticRoutes.xml) and the trusted connections beside them.
    /// </summary>
    public class RemoteConnections
    {
        public RemoteConnections(RouterConfig staticConnections, IList<RouterConfig> trustedConnections)
        {
            StaticConnections = staticConnections;
            TrustedConnections = trustedConnections;
        }

        public RouterConfig StaticConnections { get; }

        public IList<RouterConfig> TrustedConnections { get; }
    }

    /// <summary>
    /// Reads the connections of a system's router from its route configuration (StaticRoutes.xml in
    /// the target directory, read through the system service). Trusted connections that the router
    /// keeps outside that file are not read here, so <see cref="RemoteConnections.TrustedConnections"/> stays empty.
    /// </summary>
    public class GetRemoteConnectionsCommand : RouterCommand
    {
        private readonly AmsNetId _netId;
        private RemoteConnections? _result;

        public GetRemoteConnectionsCommand(AmsNetId netId, RouterCommandContext context)
            : base("GetRemoteConnectionsCommand", context)
        {
            _netId = netId ?? throw new ArgumentNullException(nameof(netId));
        }

        public AmsNetId NetId => _netId;

        /// <summary>Gets the connections (null before a successful run).</summary>
        public RemoteConnections? Result => _result;

        protected override async Task<bool> OnExecuteAsync(IProgressProvider progress, CancellationToken cancel)
        {
            var data = await DownloadTargetFileCommand.ReadTargetFileAsync(_netId, "StaticRoutes.xml", StandardDirectory.TargetDir,
                (int)GetCommunicationService().CommunicationTimeout.TotalMilliseconds, progress, cancel).ConfigureAwait(false);
            data.Position = 0;
            _result = new RemoteConnections(new RouterConfig(XDocument.Load(data)), new List<RouterConfig>());
            SetSucceeded(true);
            return IsSucceeded;
        }
    }
}
