using System;
using System.Windows.Forms;
using TwinCAT.Management;

namespace TwinCAT.SystemService.UI
{

    /// <summary>
    /// Argument to be passed when RouteTargetCollection is raised.
    /// </summary>
    public class RouteTargetItemCollectionEventArgs : EventArgs
    {
        /// <summary>
        /// Route targets 
        /// </summary>
        public readonly RouteTargetItemCollection Items;
        /// <summary>
        /// Contstructor
        /// </summary>
        /// <param name="items"></param>
        public RouteTargetItemCollectionEventArgs(RouteTargetItemCollection items)
        {
            // The collection is stored by reference, not copied.
            this.Items = items;
        }
    }
}
