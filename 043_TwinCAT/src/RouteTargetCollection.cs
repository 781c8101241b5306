namespace TwinCAT
{
    using System.Collections.Generic;
    using System.Linq;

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

        /// <summary>
        /// The routes of <paramref name="other"/> this collection lacks (<paramref name="added"/>) and the routes of this
        /// collection <paramref name="other"/> lacks (<paramref name="removed"/>), by <paramref name="comparer"/>; false where
        /// both are empty. A null <paramref name="other"/> counts as empty.
        /// </summary>
        public bool Delta(RouteTargetCollection other, IEqualityComparer<RouteTarget> comparer, out RouteTargetCollection added, out RouteTargetCollection removed)
        {
            other = other ?? new RouteTargetCollection();
            added = new RouteTargetCollection(other.Where(route => !this.Contains(route, comparer)));
            removed = new RouteTargetCollection(this.Where(route => !other.Contains(route, comparer)));
            return added.Count > 0 || removed.Count > 0;
        }

        /// <summary>Sorts the routes by name.</summary>
        public void Sort() => Sort(SortOrder.Ascending, RouteTargetCompareMode.Name);

        /// <summary>Sorts the routes by the property <paramref name="mode"/> names.</summary>
        public void Sort(SortOrder order, RouteTargetCompareMode mode) => Sort(new RouteTargetComparerBase<RouteTarget>(order, mode));

        /// <summary>A new empty collection.</summary>
        public static RouteTargetCollection Empty => new RouteTargetCollection();
    }
}
