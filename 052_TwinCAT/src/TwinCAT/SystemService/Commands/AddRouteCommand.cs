using System;
using System.Globalization;
using System.Net.NetworkInformation;
using TwinCAT.Ads;
using TwinCAT.Core;
using TwinCAT.Management;

namespace TwinCAT.SystemService.Commands
{
    /// <summary>
    /// Route command that adds a route; every constructor passes RouteCommandType.Add and builds
    /// the command name from the route and the destination system.
    /// </summary>
    public class AddRouteCommand : AddRouteBaseCommand
    {
        #region ctor/dtor
        /// <summary>
        /// AddRouteCommand construtor (static AMS routing).
        /// </summary>
        /// <param name="route">Object with the appropriate route informations.</param>
        /// <param name="secureSettings">
        /// Ads secure communication settings (e.g. for API)
        /// </param>
        /// <param name="routeCredentials">
        /// Optional credentials, used to secure communication (e.g. ADS over MQTT)
        /// </param>
        /// <param name="destinationSystem">Destination system where the route will be added.</param>
        /// <param name="destinationCredentials">
        /// Optional credentials, used to secure communication (e.g. ADS over MQTT)
        /// </param>
        /// <param name="mode">Routing structure to add or delete.</param>
        /// <param name="persistence">Route type</param>
        /// <param name="context">The <see cref="SystemServiceContext"/>.</param>
        public AddRouteCommand(IRoute route, AdsSecureSettings secureSettings, Credentials routeCredentials,
            AmsNetId destinationSystem, Credentials destinationCredentials,
            RouteChangeMode mode, RoutePersistanceType persistence,
            SystemServiceContext context)
            : base(RouteCommandType.Add, route, secureSettings, routeCredentials, 
                  destinationSystem, destinationCredentials,
                  destinationSystem,
                  mode, persistence, persistence,
                  String.Format(CultureInfo.CurrentCulture, Properties.Resources.AddRouteCommand_Name, route, destinationSystem),
                  context)
        { 
        }

        /// <summary>
        /// AddRouteCommand construtor (dynamic AMS routing).
        /// </summary>
        /// <param name="route">Object with the appropriate route informations.</param>
        /// <param name="secureSettings">
        /// Ads secure communication settings (e.g. for API)
        /// </param>
        /// <param name="routeCredentials">
        /// Optional credentials, used to secure communication (e.g. ADS over MQTT)
        /// </param>
        /// <param name="destinationSystem">Destination system where the route will be added.</param>
        /// <param name="destinationCredentials">
        /// Optional credentials, used to secure communication (e.g. ADS over MQTT)
        /// </param>
        /// <param name="executingSystem">Destination system where the route will be added.</param>
        /// <param name="mode">Routing structure to add or delete.</param>
        /// <param name="routePersistence">
        /// Add command type route persistence settings (persistent/one-time/meta-state).
        /// Usually set to <see cref="RoutePersistanceType.Persistent"/>.
        /// </param>
        /// <param name="remotePersistence">
        /// Add command type route persistence settings (persistent/one-time/meta-state).
        /// Copied to remove route type settings.
        /// Usually set to <see cref="RoutePersistanceType.Persistent"/>.
        /// </param>
        /// <param name="context">The <see cref="SystemServiceContext"/>.</param>
        public AddRouteCommand(IRoute route, AdsSecureSettings secureSettings, Credentials routeCredentials,
            AmsNetId destinationSystem, Credentials destinationCredentials,
            AmsNetId executingSystem,
            RouteChangeMode mode, RoutePersistanceType routePersistence,
            RoutePersistanceType remotePersistence,
            SystemServiceContext context)
            : base(RouteCommandType.Add, route, secureSettings, routeCredentials, 
                  destinationSystem, destinationCredentials,
                  executingSystem,
                  mode, routePersistence, remotePersistence,
                  String.Format(CultureInfo.CurrentCulture, Properties.Resources.AddRouteCommand_Name, route, destinationSystem),
                  context)
        {
        }

        /// <summary>
        /// AddRouteCommand construtor (local destination system).
        /// </summary>
        /// <param name="route">Object with the appropriate route informations.</param>
        /// <param name="secureSettings">
        /// Ads secure communication settings (e.g. for API)
        /// </param>
        /// <param name="routeCredentials">
        /// Optional credentials, used to secure communication (e.g. ADS over MQTT)
        /// </param>
        /// <param name="persistance">Add command type route persistence settings (persistent/temporary).</param>
        /// <param name="context">The <see cref="SystemServiceContext"/>.</param>
		public AddRouteCommand(IRoute route, AdsSecureSettings secureSettings, Credentials routeCredentials,
            RoutePersistanceType persistance,
            SystemServiceContext context)
            : this(route, secureSettings, routeCredentials, 
                  AmsNetId.Local, Credentials.Empty,
                  RouteChangeMode.Both,
                  persistance, context)
        {
        }

        #endregion ctor/dtor

        #region Methods
        /// <summary>
        /// Generates the description for the AddRouteCommand.
        /// </summary>
        /// <returns>Formatted description.</returns>
        protected override string OnGetDescription()
        {
            // The description names both the route and the destination route, so two commands for
            // the same route on different systems read differently.
            return String.Format(CultureInfo.CurrentCulture, Properties.Resources.AddRouteCommand_Description, Route, DestinationRoute);
        }

        protected override void OnProcessingPrepare(CommandAction mode, IProgressProvider progress)
        {
            // Only addressed routes are checked for completeness; any other IRoute passes straight
            // to the base preparation.
            IRouteAddressed addressedRoute = Route as IRouteAddressed;
            if (addressedRoute != null && !addressedRoute.IsComplete)
            {
                // Fails before any routing change is attempted, so an incomplete route never
                // reaches the destination system.
                throw new TargetException("RouteInfo object is not complete!", Route);
            }
            // Base preparation runs only after the completeness check has passed.
            base.OnProcessingPrepare(mode, progress);
        }

        #endregion Methods

        #region Properties
        /// <summary>
        /// Gets or sets the routes Add method.
        /// </summary>
        public RouteAddressingType Addressing
        {
            // Stored in a base field; changing it after execution has no effect on routes already
            // added.
            get { return this.routeAddressing; }
            set { this.routeAddressing = value; }
        }

        #endregion Properties
    }
}
