/*
 * List item for a route target that looks up the system, communication and heartbeat services once
 * and keeps them in static fields shared by all items, then builds its row through the inherited
 * Refresh.
 */
using TwinCAT.Services;
using TwinCAT.SystemService.Services;
using TwinCAT.Core;
using System.Collections.Generic;
using System.Windows.Forms;
using TwinCAT;
using TwinCAT.Ams;
using TwinCAT.Management;
using TwinCAT.Network;
using TwinCAT.PlugInFramework;
using TwinCAT.SystemService.Commands;
using TwinCAT.SystemService.Properties;


namespace TwinCAT.SystemService.UI
{
    /// <summary>
    /// Remote items
    /// </summary>
    public class RemoteRouteItem : RouteTargetItem
    {

        /// <summary>
        /// Each detection flag is cleared after the first lookup, so a lookup that returned null is
        /// not repeated for later items.
        /// </summary>
        static bool _heartbeatServiceDetection = true;
        static HeartbeatService _heartbeatService = null;

        static bool _systemServiceDetection = true;
        static SystemServiceClass _systemService = null;

        static bool _communicationsServiceDetection = true;
        static CommunicationService _communicationService = null;

        /// <summary>
        /// Default constructor
        /// </summary>
        public RemoteRouteItem(RouteTarget target, DistributedSystemsListView view)
        {
            // The base parameterless constructor is used, so the fields are assigned here. They
            // must be set before Refresh, which reads them through the view.
            this.Text = target.Name;
            this.targetRoute = target;
            this.targetsListView = view;

            if (_systemService == null && _systemServiceDetection)
            {
                _systemService = (SystemServiceClass)ServiceContainer.LookupService("TwinCAT.SystemService");
                _systemServiceDetection = false;
            }
            if (_communicationService == null && _communicationsServiceDetection)
            {
                _communicationService = (CommunicationService)ServiceContainer.LookupService(CommunicationService.ServiceName);
                _communicationsServiceDetection = false;
            }
            if (_heartbeatService == null && _heartbeatServiceDetection)
            {
                _heartbeatService = (HeartbeatService)ServiceContainer.LookupService("TwinCAT.SystemService.HeartbeatService");
                _heartbeatServiceDetection = false;
            }

            this.Refresh();
        }
        
        #region List menu items

        /// <summary>
        /// Creates the subitems
        /// </summary>
        /// <returns></returns>
        protected override List<ListViewItem.ListViewSubItem> CreateSubItems()
        {
           

            // No cells are added beyond those the base class creates.
            List<ListViewItem.ListViewSubItem> range = base.CreateSubItems();
            return range;

        }
        #endregion

    }
}
