/*
 * Holds GatewayRoute items in the shared route collection base; the constructors only choose the
 * equality comparer, defaulting to RouteTargetEqualityComparer's Default instance, and optionally
 * take initial routes.
 */
using System.Collections.Generic;

namespace TwinCAT
{
    public class GatewayRouteCollection : RouteTargetCollectionBase<GatewayRoute, GatewayRouteCollection>
    {
        public GatewayRouteCollection()
            : base(RouteTargetEqualityComparer<GatewayRoute>.Default)
        {
        }

        public GatewayRouteCollection(IEqualityComparer<GatewayRoute> comparer)
            : base(comparer)
        {
        }

        public GatewayRouteCollection(IEnumerable<GatewayRoute> coll)
            : base(coll, RouteTargetEqualityComparer<GatewayRoute>.Default)
        {
        }

        public GatewayRouteCollection(IEnumerable<GatewayRoute> coll, IEqualityComparer<GatewayRoute> comparer)
            : base(coll, comparer)
        {
        }
    }
}
