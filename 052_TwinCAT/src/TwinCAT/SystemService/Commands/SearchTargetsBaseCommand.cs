namespace TwinCAT.SystemService.Commands
{
    using TwinCAT.Management;
    using TwinCAT.Network;
    using TwinCAT.PlugInFramework;
    using System;
    using TwinCAT.Ads;
    using TwinCAT.Core;

    /// <summary>
    /// Class SearchTargetsBaseCommand.
    /// </summary>
    public abstract class SearchTargetsBaseCommand : SystemServiceCommand
    {
        /// <summary>
        /// Indicator how to connect
        /// </summary>
        public enum ForceConnectionType
        {
            /// <summary>
            /// Regular connection resolution: Only resolved if at least ONE ip address is bound, and Connection.State == UP
            /// </summary>
            Default,
            /// <summary>
            /// Force connection - also resolves if no IP address bound or even offline.
            /// </summary>
            ForceOnOffline
        }

        /// <summary>
        /// NetworkInterface resolver service.
        /// </summary>
        protected IIPResolverService nicResolverService;
        /// <summary>
        /// The target context
        /// </summary>
        protected AmsNetId targetContext;
        /// <summary>
        /// The result
        /// </summary>
        protected RouteTargetCollection result;
        /// <summary>
        /// The target context nics
        /// </summary>
        protected ReadOnlyNICInfoCollection targetContextNics;

        /// <summary>
        /// Searches default to forced resolution, so targets without a bound IP address or that are
        /// offline are still resolved unless a caller switches to Default.
        /// </summary>
        private ForceConnectionType _forceConnection = ForceConnectionType.ForceOnOffline;


        /// <summary>
        /// Initializes a new instance of the <see cref="SearchTargetsBaseCommand"/> class.
        /// </summary>
        /// <param name="commandName"></param>
        /// <param name="targetContext">The target context.</param>
        /// <param name="context"></param>
        protected SearchTargetsBaseCommand(string commandName, AmsNetId targetContext, SystemServiceContext context) : base(commandName, context)
        {
            // A null target context falls back to the local system, so every later lookup always
            // has a net id to work with.
            if (targetContext != null)
            {
                this.targetContext = targetContext;
            }
            else
            {
                this.targetContext = AmsNetId.Local;
            }

            // Throws at construction if the resolver plug-in cannot be obtained, rather than
            // failing later during the search.
            nicResolverService = SingletonPlugIn<IPResolverService>.GetInstanceOrThrow();
        }

        /// <summary>
        /// Occurs when [target systems changed].
        /// </summary>
        public event EventHandler<RoutesChangedArgs> TargetSystemsChanged;


        /// <summary>
        /// Called when [target systems changed].
        /// </summary>
        protected virtual void OnTargetSystemsChanged(RouteTargetCollection coll)
        {
            // Every change is reported with the Added reason; this base class never raises a
            // removal.
            RoutesChangedArgs ev = new RoutesChangedArgs(RouteTargetChangedReason.Added, coll);
            TargetSystemsChanged?.Invoke(this, ev);
        }

        /// <summary>
        /// Called when [target systems changed].
        /// </summary>
        protected void OnTargetSystemsChanged(RouteTarget toAdd)
        {
            // Wraps a single target in a one-element collection so subscribers always receive the
            // same collection shape.
            var add = new RouteTargetCollection();
            add.Add(toAdd);
            OnTargetSystemsChanged(add);
        }

        /// <summary>
        /// Gets the result targets.
        /// </summary>
        /// <value>The result targets.</value>
        public RouteTargetCollection ResultTargets
        {
            get { return result; }
        }

        /// <summary>
        /// Called when [command prepare execute].
        /// </summary>
        protected override void OnProcessingPrepare(CommandAction mode, IProgressProvider progress)
        {
            // A configured route already knows its adapters; only otherwise are the adapters
            // resolved, and only those with an IP address are kept.
            var route = systemService.LookupReachableRoute(targetContext);
            if (route is ConfiguredRoute cr)
            {
                targetContextNics = cr.NetworkInterfaces;
            }
            else
            {
                var result = nicResolverService.ResolveAdapters(targetContext);
                // On a failed resolution targetContextNics keeps whatever it held before, which
                // may be null on the first run.
                if (result.Succeeded)
                {
                    targetContextNics = result.Value.AdaptersWithIPAddress.NICs;
                }
            }

            // Clears the previous run's result so ResultTargets never shows stale targets while a
            // new search is prepared.
            this.result = null;

            base.OnProcessingPrepare(mode, progress);
        }

        /// <summary>
        /// Gets or sets the force connection mode
        /// </summary>
        public ForceConnectionType ForceConnectionMode
        {
            get => _forceConnection;
            set => _forceConnection = value;
        }
    }
}
