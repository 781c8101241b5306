/*
 * Shows the route to a target as a tree node labelled with the route's name and net ID. Its
 * address is the target's system service port. It is not tied to a PLC runtime, so its PLC info
 * uses PlcRuntime.Unknown.
 */
using System.Globalization;
using TwinCAT.Ads;

namespace TwinCAT.SystemService.UI
{
    /// <summary>
    /// Implements a tree node representing the route to a TwinCAT PLC target
    /// </summary>
    public class RouteNode : PlcSystemsNode
    {
        RouteTarget _routeTarget;

        internal RouteNode(RouteTarget target)
        {
            _routeTarget = target;
            // Uses the invariant culture so the label does not depend on locale settings.
            Text = string.Format(CultureInfo.InvariantCulture,"{0} ({1})", target.Name, target.NetId);
        }


        #region overrides
        public override RouteTarget Route
        {
            get { return _routeTarget; }
        }


        public override AmsAddress Address
        {
            get { return new AmsAddress(_routeTarget.NetId, AmsPort.SystemService); }
        }

         

        public override PlcInfo PlcInfo
        {
            get { return new PlcInfo(Route.NetId, PlcRuntime.Unknown); }
        }


        public override PlcTargetInfo PlcTargetInfo
        {
            // The route must be a ConfiguredRoute, or the cast throws.
            get { return new PlcTargetInfo((ConfiguredRoute)Route, PlcRuntime.Unknown); }
        }
        #endregion
    }

}
