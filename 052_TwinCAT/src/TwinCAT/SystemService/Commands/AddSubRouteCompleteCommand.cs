using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;
using TwinCAT.Ads;
using TwinCAT.Core;
using TwinCAT.Management;
using TwinCAT.Network;
using TwinCAT.PlugInFramework;
using TwinCAT.Utilities;

namespace TwinCAT.SystemService.Commands
{
    /// <summary>
    /// Add complete subroute. Performs all steps to create a complete subroute.
    /// </summary>
    public class AddSubRouteCompleteCommand : SystemServiceCommand
    {
        #region Fields
        /// <summary>
        /// Always true in the shown code; nothing here clears it.
        /// </summary>
        private bool _addGateway = true;
        private RoutePersistanceType _persistance;
        private SystemServiceContext _context;

        IRouteAddressed _sourceSubRoute;
        Credentials _sourceSubRouteCredentials;
        IRouteAddressed _targetSubRoute;
        Credentials _targetSubRouteCredentials;
        IRouteAddressed _gateway;
        Credentials _gatewayCredentials;
        bool _overwrite;
        /// <summary>
        /// Both results are reset at the start of each run and filled only after the matching
        /// gateway route was added, so a failed run leaves them null.
        /// </summary>
        IGatewayRouteInfo? _resultSubRouteSource;
        IGatewayRouteInfo? _resultSubRouteTarget;
        #endregion Fields

        #region ctor/dtor
        /// <summary>
        /// AddSubRouteComplete construtor.
        /// </summary>
        /// <param name="gateway">Local gateway</param>
        /// <param name="gatewayCredentials"></param>
        /// <param name="source">Source (this) SubSystem.</param>
        /// <param name="sourceCredentials"></param>
        /// <param name="target">Target (destination) SubSystem.</param>
        /// <param name="targetCredentials"></param>
        /// <param name="persistance">Routes persistancy type.</param>
        /// <param name="context">Default SystemClass Context.</param>
        public AddSubRouteCompleteCommand(
            IRouteAddressed gateway, Credentials gatewayCredentials,
            IRouteAddressed source, Credentials sourceCredentials,
            IRouteAddressed target, Credentials targetCredentials,
            RoutePersistanceType persistance,
            SystemServiceContext context)
            : base("AddSubRouteComplete", context)
        {
            _sourceSubRoute = source;
            _sourceSubRouteCredentials = sourceCredentials;
            _targetSubRoute = target;
            _targetSubRouteCredentials = targetCredentials;
            _gateway = gateway;
            _gatewayCredentials = gatewayCredentials;
            _persistance = persistance;
            _context = context;
        }

        /// <summary>
        /// AddSubRouteComplete construtor.
        /// </summary>
        /// <param name="gateway">Local gateway</param>
        /// <param name="gatewayCredentials"></param>
        /// <param name="target">Target (destination) SubSystem.</param>
        /// <param name="targetCredentials"></param>
        /// <param name="context">Default SystemClass Context.</param>
        public AddSubRouteCompleteCommand(
            IRouteAddressed gateway, Credentials gatewayCredentials,
            IRouteAddressed target, Credentials targetCredentials, 
            SystemServiceContext context)
            : this(gateway, gatewayCredentials, ConfiguredRoute.Local, Credentials.Empty, target, targetCredentials,
                  RoutePersistanceType.Temporary, context)
        {
        }
        #endregion ctor/dtor

        #region Properties

        /// <summary>
        /// Gets the routes persistancy type (persistent/onetime/meta-state).
        /// </summary>
        public RoutePersistanceType Persistance
        {
            get { return _persistance; }
        }

        /// <summary>
        /// Gets the source subroute.
        /// </summary>
        public IRouteAddressed Source
        {
            get { return this._sourceSubRoute; }
        }

        /// <summary>
        /// Gets the source subroute credentials.
        /// </summary>
        public Credentials SourceCredentials
        {
            get { return this._sourceSubRouteCredentials; }
        }

        /// <summary>
        /// Gets the target subroute.
        /// </summary>
        public IRouteAddressed Target
        {
            get { return this._targetSubRoute; }
        }

        /// <summary>
        /// Gets the target subroute credentials.
        /// </summary>
        public Credentials TargetCredentials
        {
            get { return this._targetSubRouteCredentials; }
        }

        /// <summary>
        /// Gets the gateway.
        /// </summary>
        public IRouteAddressed Gateway
        {
            get { return this._gateway; }
            set { this._gateway = value; }
        }

        /// <summary>
        /// Gets the gateway credentials.
        /// </summary>
        public Credentials GatewayCredentials
        {
            get { return this._gatewayCredentials; }
        }

        private IIPResolverService NicResolver
        {
            // Resolved on every access; throws if the resolver plug-in is not registered.
            get { return SingletonPlugIn<IPResolverService>.GetInstanceOrThrow(); }
        }

        /// <summary>
        /// Gets the subroute adding method.
        /// </summary>
        public bool AddGateway
        {
            get { return this._addGateway; }
        }
        #endregion Properties

        #region Methods
        /// <summary>
        /// Executes the Command.
        /// </summary>
        /// <param name="progress">Progress provider from background thread.</param>
        /// <returns>true = succeeded, false = failed.</returns>
        protected override bool OnExecute(IProgressProvider? progress)
        {
            // Clearing first means a run that throws part way never exposes results of an earlier
            // run.
            this._resultSubRouteSource = null;
            this._resultSubRouteTarget = null;

            // step0: add gateway route
            if (!_gateway.NetId.IsLocal)
            {
                // The gateway route on the local system is skipped when the gateway is local
                // itself, and is never overwritten if it already exists.
                addRoute(_gateway, AdsSecureSettings.None, GatewayCredentials, AmsNetId.Local, Credentials.Empty, 
                    AmsNetId.Local, false, RoutePersistanceType.Masked);
            }

            // step1: add source subroute to gateway
            addSubRouteToGateway(_sourceSubRoute, _sourceSubRouteCredentials, out NICInfo? gatewaySourceNic, out NICInfo? sourceNic);
            // step2: add target subroute to gateway
            addSubRouteToGateway(_targetSubRoute, _targetSubRouteCredentials, out NICInfo? gatewayTargetNic, out NICInfo? targetNic);


            // The source subroute reaches the target through the gateway address on the source's
            // network, and the target through the address on its own network, so the two NICs must
            // not be swapped.
            GatewayRouteInfo gri = new GatewayRouteInfo(_targetSubRoute, _gateway, gatewaySourceNic.IP);
            GatewayRouteInfo gri_Target = new GatewayRouteInfo(_sourceSubRoute, _gateway, gatewayTargetNic.IP);
            // step3: adding gateway route to source subroute
            addSubRouteCommand(gri, _sourceSubRoute, _sourceSubRouteCredentials);
            // Set right after step 3, so if step 4 throws, only the source result is filled.
            this._resultSubRouteSource = gri;
            // step4: adding gateway route to target subroute
            addSubRouteCommand(gri_Target, _targetSubRoute, _targetSubRouteCredentials);
            this._resultSubRouteTarget = gri_Target;
            
			// Every failing step throws, so reaching here means all four steps completed.
			this.SetSucceeded(true);						
			return IsSucceeded;
        }

        /// <summary>
        /// Executes the Command in a async context.
        /// </summary>
        /// <param name="progress"></param>
        /// <param name="cancel"></param>
        /// <returns></returns>
        protected override Task<bool> OnExecuteAsync(IProgressProvider progress, CancellationToken cancel)
        {
            // Runs the synchronous steps on a pool thread; the cancellation token is not passed
            // on, so a started run always finishes or throws.
            return Task.Run(()=>
            {
                return OnExecute(progress);
            });
        }

        /// <summary>
        /// Overwrite existing route entry.
        /// </summary>
        public bool Overwrite 
        { 
            get { return _overwrite; }
            set { _overwrite = value; } 
        }

        /// <summary>
        /// Gets the result subroute on source subsystem
        /// </summary>
        public IGatewayRouteInfo ResultSubRouteSource 
        { 
            get
            {
                return _resultSubRouteSource;
            }
        }

        /// <summary>
        /// Gets the result subroute on target subsystem
        /// </summary>
        public IGatewayRouteInfo ResultSubRouteTarget
        {
            get
            {
                return _resultSubRouteTarget;
            }
        }

        /// <summary>
        /// Adds the gateway subnet for the remote network to the subroute.
        /// </summary>
        /// <param name="subRoute"></param>
        /// <param name="destinationSystem"></param>
        /// <param name="destinationCredentials"></param>
        void addSubRouteCommand(IGatewayRouteInfo subRoute, IRouteAddressed destinationSystem, Credentials destinationCredentials)
        {
            Command cmdAddGatewayRoute = new AddGatewayRouteCommand(subRoute, destinationSystem.NetId, destinationCredentials,
                _gateway.NetId, _context);
            // Executes synchronously and turns a failed result into an exception so the calling
            // step stops at once.
            cmdAddGatewayRoute.Execute(progress: null);
            cmdAddGatewayRoute.ThrowOnError();
        }

        /// <summary>
        /// Sets up the routing to add a subroute for a local gateway.
        /// </summary>
        /// <param name="subRoute">The subroute.</param>
        /// <param name="subRouteCred">Optional credentials, used to secure communication (e.g. ADS over MQTT)</param>
        /// <param name="gatewayTargetNic">Nic with address for gateway appropiate network for the <paramref name="subRoute"/>.</param>
        /// <param name="subRouteNic">Nic with matching address on <paramref name="subRoute"/> to access <paramref name="gatewayTargetNic"/></param>
        /// <returns><c>true</c>, if a subroute had be added, otherwise <c>false</c>.</returns>
        bool addSubRouteToGateway(IRouteAddressed subRoute, Credentials subRouteCred,
            [NotNullWhen(true)] out NICInfo? gatewayTargetNic,
            [NotNullWhen(true)] out NICInfo? subRouteNic)
        {
            bool result = false;
            // A local subroute needs no route to the gateway; only the NIC lookup runs for it.
            if (!subRoute.NetId.IsLocal)
            {
                result = addRoute(subRoute, AdsSecureSettings.None, subRouteCred, _gateway.NetId, GatewayCredentials, _gateway.NetId, 
                    _overwrite, _persistance);
            }
            // Allocate richtige IP für ConfiguredRoute -> Automatic IP Resolution
            System.Net.IPAddress ipAddress = null;
            // Picks the gateway interface that shares a network with one of the subroute's
            // addresses, and the matching subroute address.
            if (NicResolver.TryGetBestInterface(_gateway.NetId, subRoute.IPAddresses, out gatewayTargetNic, out ipAddress))
            {
                // The subroute NIC reuses the gateway NIC's mask, since both sit on the same
                // network.
                subRouteNic = new NICInfo(ipAddress, gatewayTargetNic.Mask);
            }
            else
            {
                subRouteNic = null;
            }

            // Reports only whether a route was added, not whether a NIC was found.
            return result;
        }

        bool addRoute(IRouteAddressed route, AdsSecureSettings secureSettings, Credentials routeCred,
            AmsNetId dest, Credentials destCred,
            AmsNetId exeSystem,
            bool overwrite, RoutePersistanceType type)
        {
            bool addRoute = true;

            // Without overwrite the destination's route table is read first and an existing entry
            // for this NetId is left untouched.
            if (!overwrite)
            {
                // check routing (skip if already configured)
                TwinCAT.RouteTargetCollection rtc = systemService.GetRemoteRoutes(dest, null);
                addRoute = (!rtc.Contains(route.NetId));
            }
            if (addRoute)
            {
                // Routes are added in both directions with the same persistence for the route and
                // the remote side.
                AddRouteCommand cmdAddRoute =
					new AddRouteCommand(route, secureSettings, routeCred, dest, destCred, exeSystem,
											RouteChangeMode.Both, type, type, _context) {
					Unidirectional = false
				};
                cmdAddRoute.Execute(progress: null);
                cmdAddRoute.ThrowOnError();
            }
            // False means the route already existed and nothing was changed.
            return addRoute;
        }
        #endregion Methods
    }
}
