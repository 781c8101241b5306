namespace TwinCAT
{
    using System.Collections.Generic;

    /// <summary>
    /// Collection of route targets of any kind.
    /// </summary>
    public class RouteTargetCollection : RouteTargetCollectionBase<RouteTarget, RouteTargetCollection>
    {
        public RouteTargetCollection()
            : base(RouteTargetEqualityComparer<RouteTarget>.Default)
        {
        }

        public RouteTargetCollection(IEqualityComparer<RouteTarget> comparer)
            : base(comparer)
        {
        }

        public RouteTargetCollection(IEnumerable<RouteTarget> coll)
            : base(coll, RouteTargetEqualityComparer<RouteTarget>.Default)
        {
        }

        /// <summary>A new empty collection.</summary>
        public static RouteTargetCollection Empty => new RouteTargetCollection();
    }
}
