namespace TwinCAT.SystemService.UI
{
    using System;
    using System.Collections;
    using System.Windows.Forms;
    using TwinCAT.Ads;

    /// <summary>
    /// Base of the sorters of the route target list views: compares two <see cref="RouteTargetItem"/>s, reversed where
    /// <see cref="SortOrder"/> is descending (the list view sets it from its column click).
    /// </summary>
    public abstract class ComparerWithSortOrder : IComparer
    {
        public System.Windows.Forms.SortOrder SortOrder { get; set; } = System.Windows.Forms.SortOrder.Ascending;

        public int Compare(object x, object y)
        {
            int result = Compare(((RouteTargetItem)x).Target, ((RouteTargetItem)y).Target, (RouteTargetItem)x, (RouteTargetItem)y);
            return SortOrder == System.Windows.Forms.SortOrder.Descending ? -result : result;
        }

        protected abstract int Compare(RouteTarget x, RouteTarget y, RouteTargetItem itemX, RouteTargetItem itemY);
    }

    /// <summary>By route name (ignoring case).</summary>
    public class SorterRouteName : ComparerWithSortOrder
    {
        protected override int Compare(RouteTarget x, RouteTarget y, RouteTargetItem itemX, RouteTargetItem itemY)
            => StringComparer.OrdinalIgnoreCase.Compare(x.Name, y.Name);
    }

    /// <summary>Unreachable targets before reachable ones, then by route name.</summary>
    public class SorterReachable : ComparerWithSortOrder
    {
        protected override int Compare(RouteTarget x, RouteTarget y, RouteTargetItem itemX, RouteTargetItem itemY)
        {
            int result = itemX.IsReachable.CompareTo(itemY.IsReachable);
            return result != 0 ? result : StringComparer.OrdinalIgnoreCase.Compare(x.Name, y.Name);
        }
    }

    /// <summary>By AmsNetId, byte by byte.</summary>
    public class SorterRouteNetId : ComparerWithSortOrder
    {
        protected override int Compare(RouteTarget x, RouteTarget y, RouteTargetItem itemX, RouteTargetItem itemY)
            => x.NetId.CompareTo(y.NetId);
    }

    /// <summary>By the first IP address (targets without one first).</summary>
    public class SorterRouteIP : ComparerWithSortOrder
    {
        private readonly SorterIP _ipSorter = new SorterIP();

        protected override int Compare(RouteTarget x, RouteTarget y, RouteTargetItem itemX, RouteTargetItem itemY)
            => _ipSorter.Compare(x.IsIPSpecified ? x.IPAddresses[0] : null, y.IsIPSpecified ? y.IPAddresses[0] : null);
    }

    /// <summary>By the TwinCAT version of registered routes (targets without one last).</summary>
    public class SorterRouteTwinCATVersion : ComparerWithSortOrder
    {
        protected override int Compare(RouteTarget x, RouteTarget y, RouteTargetItem itemX, RouteTargetItem itemY)
            => new VersionComparer().Compare((x as RegisteredRoute)?.TcVersion, (y as RegisteredRoute)?.TcVersion);
    }

    /// <summary>By the operating system version of registered routes (targets without one last).</summary>
    public class SorterOSVersion : ComparerWithSortOrder
    {
        protected override int Compare(RouteTarget x, RouteTarget y, RouteTargetItem itemX, RouteTargetItem itemY)
            => new VersionComparer().Compare((x as RegisteredRoute)?.RTSystem.OSVersion, (y as RegisteredRoute)?.RTSystem.OSVersion);
    }
}
