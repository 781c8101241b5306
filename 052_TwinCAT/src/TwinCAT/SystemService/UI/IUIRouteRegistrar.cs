using System.Windows.Forms;
using System.Security;
using TwinCAT.Ads;

namespace TwinCAT.SystemService.UI
{
    /// <summary>
    /// Describes a broadcast-search compatible UI that allows editing
    /// routing targets (e.g. multi-select, route name edits)
    /// </summary>
    public interface IUIRouteRegistrar
    {
        /// <summary>
        /// Gets a value indicating whether the
        /// user may alter existing routing targets
        /// </summary>
        bool AllowRouteChange { get; }

        /// <summary>
        /// Gets the selected routes as edited by the user.
        /// </summary>
        RouteTargetCollection GetSelectedRoutes();

        /// <summary>
        /// Finds the gateway system.
        /// </summary>
        /// <param name="subRoute">The subRoute which is connected
        /// to the destination system</param>
        /// <returns>A route target describing the gateway-system
        /// or null if the gateway was not found</returns>
        RouteTarget FindGateway(RouteTarget subRoute);

        /// <summary>
        /// Tries to get the credentials for the given route target.
        /// </summary>
        /// <param name="target">The route target</param>
        /// <param name="userName">The user name</param>
        /// <param name="password">The password</param>
        /// <returns>true if credentials were supplied</returns>
        bool TryGetCredentials(RouteTarget target, out string userName, out SecureString password);
    }
}
