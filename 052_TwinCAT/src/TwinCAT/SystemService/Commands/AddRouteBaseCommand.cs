/*
 * Changes the route table of a destination system through its system service and, on request, the
 * opposite route on the route's own system. OnExecuteAsync writes either a marshalled add request
 * or the route name for removal to the destination, and throws on an ADS error. In Both mode
 * without Unidirectional, it then builds a UDP discovery add-route or delete-route request that
 * names the destination. The executing system's system service sends this request to the route's
 * first IP address, and the reply's result is checked. Owned sessions are released even on
 * failure; the route refresh and success flag follow only when nothing threw.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using TwinCAT.Ads;
using TwinCAT.Ads.Native;
using TwinCAT.Core;
using TwinCAT.Management;
using TwinCAT.Router.Native;
using TwinCAT.TypeSystem;

namespace TwinCAT.SystemService.Commands
{
    /// <summary>
    /// Whether a route command adds or removes a route.
    /// </summary>
    public enum RouteCommandType
    {
        Add = 0,
        Remove = 1,
    }

    /// <summary>
    /// Adds a route to (or removes it from) the route table of a destination system, through the
    /// destination's system service (index group 801 adds an <see cref="AdsSysAddRemoteRequest"/>, 802
    /// removes a route by name). With <see cref="RouteChangeMode.Both"/> (and not
    /// <see cref="Unidirectional"/>) the route's system also gets (or loses) the route back to the
    /// destination: the executing system's system service sends the UDP discovery request for it
    /// (index group 141) to the route's address, with the route credentials.
    /// </summary>
    public abstract class AddRouteBaseCommand : SystemServiceCommand
    {
        private const uint AddRemoteIndexGroup = 801;
        private const uint DeleteRemoteIndexGroup = 802;
        private const uint DeviceDiscoveryIndexGroup = 141;
        /// <summary>
        /// 0x800 (2048) bytes are the read length of the discovery ReadWrite call, the room given
        /// to the reply.
        /// </summary>
        private const int DiscoveryReplySize = 0x800;

        protected RouteCommandType commandType;
        protected IRoute route;
        protected AdsSecureSettings secureSettings;
        protected Credentials routeCredentials;
        protected AmsNetId destinationSystem;
        protected Credentials destinationCredentials;
        protected AmsNetId executingSystem;
        protected RouteChangeMode mode;
        protected RoutePersistanceType routePersistence;
        protected RoutePersistanceType remotePersistence;
        protected RouteAddressingType routeAddressing = RouteAddressingType.IPAddress;
        private bool _unidirectional;

        /// <summary>
        /// A null route throws at once, null credentials become Credentials.Empty and null NetIds
        /// become AmsNetId.Local, so later steps never test these fields for null.
        /// </summary>
        protected AddRouteBaseCommand(RouteCommandType type, IRoute route, AdsSecureSettings secureSettings, Credentials routeCredentials,
            AmsNetId destinationSystem, Credentials destinationCredentials, AmsNetId executingSystem,
            RouteChangeMode mode, RoutePersistanceType routePersistence, RoutePersistanceType remotePersistence,
            string name, SystemServiceContext context)
            : base(name, context)
        {
            this.commandType = type;
            this.route = route ?? throw new ArgumentNullException(nameof(route));
            this.secureSettings = secureSettings;
            this.routeCredentials = routeCredentials ?? Credentials.Empty;
            this.destinationSystem = destinationSystem ?? AmsNetId.Local;
            this.destinationCredentials = destinationCredentials ?? Credentials.Empty;
            this.executingSystem = executingSystem ?? AmsNetId.Local;
            this.mode = mode;
            this.routePersistence = routePersistence;
            this.remotePersistence = remotePersistence;
        }

        /// <summary>
        /// This shorter form always builds a Remove command with no secure settings and empty
        /// destination credentials, using one persistence for both the local and the remote side.
        /// </summary>
        protected AddRouteBaseCommand(IRoute route, Credentials? routeCredentials, AmsNetId destinationSystem, AmsNetId executingSystem,
            RouteChangeMode mode, RoutePersistanceType persistence, string name, SystemServiceContext context)
            : this(RouteCommandType.Remove, route, AdsSecureSettings.None, routeCredentials ?? Credentials.Empty, destinationSystem, Credentials.Empty,
                  executingSystem, mode, persistence, persistence, name, context)
        {
        }

        /// <summary>Gets the route that is added or removed.</summary>
        public IRoute Route => route;

        /// <summary>Gets the system whose route table changes.</summary>
        public AmsNetId DestinationSystem => destinationSystem;

        /// <summary>Gets the destination system as a route (its NetId where the local system knows no route to it).</summary>
        public IRoute DestinationRoute => (IRoute?)systemService.LookupReachableRoute(destinationSystem) ?? new RouteTarget(destinationSystem.ToString(), destinationSystem, AmsNetId.Local);

        public RouteCommandType CommandType => commandType;

        public RouteChangeMode Mode => mode;

        /// <summary>Gets or sets whether only the destination's route table changes, even with <see cref="RouteChangeMode.Both"/>.</summary>
        public bool Unidirectional
        {
            get => _unidirectional;
            set => _unidirectional = value;
        }

        protected override async Task<bool> OnExecuteAsync(IProgressProvider progress, CancellationToken cancel)
        {
            // Sessions are fetched before any connection is used, so the finally block can drop
            // those this command owns even when a write or the route-back request throws.
            var sessions = GetSessions();
            try
            {
                var destination = GetSystemServiceConnection(destinationSystem);
                // Adding sends the whole marshalled route; removing sends only the route name as a
                // marshalled string, so the destination picks the route by name alone.
                ResultAds result = commandType == RouteCommandType.Add
                    ? await destination.WriteAsync(AddRemoteIndexGroup, 0, marshalRoute(route), cancel).ConfigureAwait(false)
                    : await destination.WriteAsync(DeleteRemoteIndexGroup, 0, marshalString(route.Name), cancel).ConfigureAwait(false);
                // An error here throws before the route back is requested, so the route's own
                // system is only asked after the destination has accepted its change.
                result.ThrowOnError();

                // With Single mode, or with Unidirectional set, the command stops after the
                // destination's table.
                if (mode == RouteChangeMode.Both && !_unidirectional)
                {
                    await changeRouteBackAsync(cancel).ConfigureAwait(false);
                }
            }
            finally
            {
                sessions.RemoveOwned(this);
            }
            // Reached only when no step threw, because an exception leaves through the finally
            // block above.
            systemService.RefreshRoutes();
            SetSucceeded(true);
            return IsSucceeded;
        }

        private byte[] marshalRoute(IRoute target)
        {
            // Only addressed routes carry an address; any other route is sent with an empty one.
            string address = target is IRouteAddressed addressed ? addressed.Address : string.Empty;
            // The flags are always the persistence flag from flags() plus Overwrite; cbAddress and
            // cbName hold the marshalled sizes of the two strings.
            var request = new AdsSysAddRemoteRequest
            {
                netId = target.NetId,
                nTransType = RouteProtocolType.TcpIp,
                dwFlags = flags(routePersistence) | AdsSysAddRemoteFlag.Overwrite,
                address = address,
                name = target.Name,
                cbAddress = (uint)StringMarshaler.Default.MarshalSize(address),
                cbName = (uint)StringMarshaler.Default.MarshalSize(target.Name),
            };
            // The marshaller sizes the buffer from the request itself, so address and name of any
            // length fit; no extra data follows the request.
            byte[] data = new byte[AdsSysAddRemoteMarshaller.SizeOf(request)];
            AdsSysAddRemoteMarshaller.Marshal(request, data, ReadOnlySpan<byte>.Empty);
            return data;
        }

        /// <summary>
        /// Temporary and Static map to their flags; any other persistence value sends no
        /// persistence flag.
        /// </summary>
        private static AdsSysAddRemoteFlag flags(RoutePersistanceType persistence)
            => persistence == RoutePersistanceType.Temporary ? AdsSysAddRemoteFlag.Temporary
             : persistence == RoutePersistanceType.Static ? AdsSysAddRemoteFlag.Static
             : AdsSysAddRemoteFlag.None;

        /// <summary>
        /// Asks the route's system (through the discovery of the executing system's system service) to
        /// add or remove its route to the destination system.
        /// </summary>
        private async Task changeRouteBackAsync(CancellationToken cancel)
        {
            // The discovery request must go to an IP address, so a route without one fails here;
            // only the first of its addresses is used.
            if (route is not IRouteAddressed addressed || addressed.IPAddresses == null || addressed.IPAddresses.Length == 0)
            {
                throw new TargetException("The route has no IP address to ask for the route back!", route);
            }
            var destination = DestinationRoute;
            // The route's system must reach the destination back: the destination route's address
            // is used when it has one, else this machine's host name.
            string backAddress = destination is IRouteAddressed destinationAddressed && !string.IsNullOrEmpty(destinationAddressed.Address)
                ? destinationAddressed.Address : System.Net.Dns.GetHostName();
            // The tags describe the route the route's system should change: the destination's
            // route name, NetId and address, plus the route credentials. A null user name or
            // password is sent as an empty string.
            var tags = new List<UdpDiscoveryTag>
            {
                stringTag(UdpDiscoveryTagID.RouteName, destination.Name),
                new UdpDiscoveryTag(UdpDiscoveryTagID.NetId, destinationSystem.ToBytes()),
                stringTag(UdpDiscoveryTagID.ComputerName, backAddress),
                stringTag(UdpDiscoveryTagID.UserName, routeCredentials.UserName ?? string.Empty),
                stringTag(UdpDiscoveryTagID.Password, routeCredentials.Password == null ? string.Empty : routeCredentials.Password.UseDecryptedSecureString(p => p)),
            };
            // Temporary is marked by an extra one-byte tag of value 1; other persistence values
            // add no tag.
            if (remotePersistence == RoutePersistanceType.Temporary)
            {
                tags.Add(new UdpDiscoveryTag(UdpDiscoveryTagID.Temporary, new byte[] { 1 }));
            }
            // The service id follows the command type, so Add asks the route's system to add its
            // route and Remove asks it to delete it; the sender address given is the local system
            // service port.
            var serviceId = commandType == RouteCommandType.Add ? UdpDiscoveryServiceID.AddRoute : UdpDiscoveryServiceID.DeleteRoute;
            var info = new UdpDiscoveryInfo(Environment.TickCount, serviceId, false, new AmsAddress(AmsNetId.Local, AmsPort.SystemService), tags, UdpDiscoSocket.UDPDISCO_MAGIC_COOKIE);
            var request = new UdpDiscoveryRequest(addressed.IPAddresses[0], info);
            byte[] data = new byte[UdpDiscoveryRequestMarshaler.MarshalSize(request)];
            UdpDiscoveryRequestMarshaler.Marshal(request, data);

            // The executing system's system service sends the request and returns the reply in the
            // same call, reading at most DiscoveryReplySize bytes.
            var result = await GetSystemServiceConnection(executingSystem).ReadWriteAsync(DeviceDiscoveryIndexGroup, 0, DiscoveryReplySize, data, cancel).ConfigureAwait(false);
            result.ThrowOnError();
            UdpDiscoveryRequestMarshaler.Unmarshal(result.Data.Span, out var reply);
            // A null result counts as success, as 0 does; any other value is thrown as the
            // AdsErrorCode of the same number.
            uint? error = reply.Udp.GetTagResultValue();
            if (error.GetValueOrDefault() != 0)
            {
                throw AdsErrorException.Create((AdsErrorCode)error!.Value);
            }
        }

        private static UdpDiscoveryTag stringTag(UdpDiscoveryTagID id, string value)
            => new UdpDiscoveryTag(id, marshalString(value));

        /// <summary>
        /// The buffer is sized by the same default string marshaller that gives cbAddress and
        /// cbName, so names and tag values are written in one format.
        /// </summary>
        private static byte[] marshalString(string value)
        {
            byte[] data = new byte[StringMarshaler.Default.MarshalSize(value)];
            StringMarshaler.Default.Marshal(value, data);
            return data;
        }
    }
}
