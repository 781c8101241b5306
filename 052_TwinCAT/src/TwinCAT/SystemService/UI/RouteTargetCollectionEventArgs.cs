using System;
using System.Windows.Forms;
using TwinCAT.Management;

namespace TwinCAT.SystemService.UI
{

    /// <summary>
    /// Argument to be passed when RouteTargetCollection is raised.
    /// </summary>
    public class RouteTargetCollectionEventArgs : EventArgs
    {
        /// <summary>
        /// Route targets 
        /// </summary>
        public readonly RouteTargetCollection RouteTargets;
        /// <summary>
        /// Contstructor
        /// </summary>
        /// <param name="routes"></param>
        public RouteTargetCollectionEventArgs(RouteTargetCollection routes)
        {
            // The collection is stored by reference, not copied.
            this.RouteTargets = routes;
        }
    }
}
