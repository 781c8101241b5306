namespace TwinCAT.SystemService
{
    using System.Windows.Forms;
    using TwinCAT.Ads;
    using TwinCAT.Core;
    using TwinCAT.Management;
    using TwinCAT.Security;
    using TwinCAT.SystemService.Commands;
    using TwinCAT.SystemService.UI;

    /// <summary>
    /// The route changes of the system service that the views start: they ask the user where a change needs it (the
    /// credentials of the systems whose routes change, the addressing and persistence of a new route).
    /// </summary>
    public partial class SystemServiceClass
    {
        /// <summary>
        /// Adds <paramref name="route"/> on the system <paramref name="destination"/> (and, by <paramref name="mode"/>, the
        /// route back on the route's system), executed by <paramref name="executingSystem"/>. With
        /// <paramref name="askCredentials"/> the user is asked for the credentials of the systems whose routes change, with
        /// <paramref name="askAddressing"/> for the addressing and persistence (<see cref="RouteAddressingSelectorForm"/>).
        /// False where the user cancels.
        /// </summary>
        public bool AddRouteUI(AmsNetId executingSystem, RouteTarget destination, RouteTarget route, RouteChangeMode mode,
            RoutePersistanceType persistence, RouteAddressingType addressing, bool askCredentials, bool askAddressing, IProgressProvider progress)
        {
            if (askAddressing)
            {
                using (RouteAddressingSelectorForm selector = new RouteAddressingSelectorForm(destination))
                {
                    selector.Routes = new RouteTargetCollection(new[] { route });
                    selector.Addressing = addressing;
                    selector.Persistance = persistence;
                    if (selector.ShowDialog() != DialogResult.OK)
                    {
                        return false;
                    }
                    addressing = selector.Addressing;
                    persistence = selector.Persistance;
                }
            }
            Credentials destinationCredentials = Credentials.Empty;
            Credentials routeCredentials = Credentials.Empty;
            if (askCredentials)
            {
                if (!destination.IsLocal && !askFor(destination, out destinationCredentials))
                {
                    return false;
                }
                if (mode == RouteChangeMode.Both && !askFor(route, out routeCredentials))
                {
                    return false;
                }
            }
            AddRouteCommand command = new AddRouteCommand(route, AdsSecureSettings.None, routeCredentials, destination.NetId, destinationCredentials,
                executingSystem, mode, persistence, persistence, new SystemServiceContext(this));
            command.Execute(progress);
            command.ThrowOnError();
            RefreshRoutes();
            return true;
        }

        /// <summary>Removes <paramref name="routes"/> from the system <paramref name="destination"/> (and, by <paramref name="mode"/>, the routes back).</summary>
        public void RemoveRoutesUI(RouteTarget destination, RouteTargetCollection routes, RouteChangeMode mode, IProgressProvider progress)
        {
            RemoveRoutesCommand command = new RemoveRoutesCommand(routes, destination.NetId, mode, new SystemServiceContext(this));
            command.Execute(progress);
            command.ThrowOnError();
            RefreshRoutes();
        }

        /// <summary>
        /// Adds on the system <paramref name="destination"/> the route to <paramref name="subRoute"/> through
        /// <paramref name="gateway"/>, executed by <paramref name="executingSystem"/>; the user is asked for the credentials of
        /// a remote <paramref name="destination"/>. False where the user cancels.
        /// </summary>
        public bool AddSubRouteConnectionUI(AmsNetId executingSystem, RouteTarget destination, RouteTarget subRoute, RoutePersistanceType persistence,
            RouteTarget gateway, IProgressProvider progress)
        {
            Credentials destinationCredentials = Credentials.Empty;
            if (!destination.IsLocal && !askFor(destination, out destinationCredentials))
            {
                return false;
            }
            AddGatewayRouteCommand command = new AddGatewayRouteCommand(new GatewayRouteInfo(subRoute, gateway, gateway.IPAddresses[0]), destination.NetId,
                destinationCredentials, executingSystem, new SystemServiceContext(this));
            command.Execute(progress);
            command.ThrowOnError();
            RefreshRoutes();
            return true;
        }

        private static bool askFor(RouteTarget target, out Credentials credentials)
        {
            using (UserPasswordForm form = new UserPasswordForm(target))
            {
                credentials = form.ShowDialog() == DialogResult.OK ? new Credentials(form.UserName, form.Password) : null;
                return credentials != null;
            }
        }
    }
}
