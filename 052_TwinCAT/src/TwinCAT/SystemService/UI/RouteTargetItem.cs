/*
 * Represents one route target as a list view row. Refresh picks the device icon from the
 * reachable, online and disabled state and rebuilds every cell through CreateSubItems. Cell
 * contents and their order follow the owning view's activated column flags, and every state query
 * is answered by that view, so an item needs its view set before it is refreshed.
 */
using TwinCAT.SystemService.Properties;
using TwinCAT.Network;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using TwinCAT.PlugInFramework;
using TwinCAT.Management;

namespace TwinCAT.SystemService.UI
{
    /// <summary>
    /// Represents a target item in the listview
    /// </summary>
    public class RouteTargetItem : ListViewItem
    {
        /// <summary>
        /// Owning target list view
        /// </summary>
        protected RouteTargetsSimpleListView targetsListView;
        /// <summary>
        /// Represented route target
        /// </summary>
        protected RouteTarget targetRoute;

        /// <summary>
        /// Protected default constructor
        /// </summary>
        protected RouteTargetItem() { }
        /// <summary>
        /// Default constructor
        /// </summary>
        public RouteTargetItem(RouteTarget target, RouteTargetsSimpleListView view)
            : base(target.Name)
        {
            // Both fields must be set before Refresh, which reads the target and asks the view for
            // its state.
            this.targetRoute = target;
            this.targetsListView = view;
            Refresh();
        }

        /// <summary>
        /// Target view
        /// </summary>
        public RouteTargetsSimpleListView TargetsView
        {
            get { return targetsListView; }
        }

        /// <summary>
        /// Refreshes the view
        /// </summary>
        public virtual void Refresh()
        {
            ImageIndex = SingletonPlugIn<SystemServiceIconManager>.Instance.GetImageIndexDevice(IsReachable, IsOnline, IsDisabled);
            // The first cell holds the item text. It is reset to the target name before the other
            // cells are appended.
            SubItems.Clear();
            SubItems[0].Text = targetRoute.Name;
            SubItems.AddRange(this.CreateSubItems().ToArray());
        }

        /// <summary>
        /// Determines whether the route is connected
        /// </summary>
        public virtual bool IsConnected
        {
            // Connection, reachability and online state are all answered by the owning view rather
            // than stored in the item.
            get { return targetsListView.IsConnected(targetRoute); }
        }
        /// <summary>
        /// Determines whether the route is reachable
        /// </summary>
        public virtual bool IsReachable
        {
            get { return targetsListView.IsReachable(targetRoute); }
        }
        /// <summary>
        /// Returns true if the systemservice is responding on
        /// this target
        /// </summary>
        public virtual bool IsOnline
        {
            get { return targetsListView.IsOnline(targetRoute);}
        }
        /// <summary>
        /// Returns whether the remote route is disabled
        /// </summary>
        public virtual bool IsDisabled
        {
            get
            {
                // Always false in this class, so the icon never shows a disabled state unless a
                // subclass overrides this.
                return false;
            }
        }

        /// <summary>
        /// Creates items of subitems
        /// </summary>
        /// <returns></returns>
        protected virtual List<ListViewItem.ListViewSubItem> CreateSubItems()
        {
            List<ListViewItem.ListViewSubItem> range = new List<ListViewItem.ListViewSubItem>();
            
            ListViewItem.ListViewSubItem reachableSubItem = null;
            // A reachable target gets X in this cell; any other target gets an empty cell.
            if (IsReachable)
            {
                reachableSubItem = new ListViewItem.ListViewSubItem(this, "X");
            }
            else
            {
                reachableSubItem = new ListViewItem.ListViewSubItem(this, String.Empty);
            }

            ListViewItem.ListViewSubItem connectedSubItem = new ListViewItem.ListViewSubItem();
            RegisteredRoute registeredTarget = targetRoute as RegisteredRoute;
            SubRoute subTarget = targetRoute as SubRoute;
        
            // A connected SubRoute shows Sub, any other connected route shows X, and an
            // unconnected route shows an empty cell.
            if (IsConnected)
            {
                if (subTarget != null)
                {
                    connectedSubItem = new ListViewItem.ListViewSubItem(this, "Sub");
                }
                else
                {
                    connectedSubItem = new ListViewItem.ListViewSubItem(this, "X");
                }
            }
            else
            {
                connectedSubItem = new ListViewItem.ListViewSubItem(this, String.Empty);
            }

            ListViewItem.ListViewSubItem amsNetIdSubItem = new ListViewItem.ListViewSubItem(this, targetRoute.NetId.ToString());
            ListViewItem.ListViewSubItem hostNetworkSI = null;
            // Only the first network interface is shown. For example, a target with two IP
            // addresses displays just the first one.
            if (targetRoute.IsIPSpecified)
            {
                hostNetworkSI = new ListViewItem.ListViewSubItem(this, targetRoute.NetworkInterfaces[0].ToString());
            }
            else
            {
                hostNetworkSI = new ListViewItem.ListViewSubItem(this, Resources.RouteTargetItem_Unknown_Text);
            }

            ListViewItem.ListViewSubItem twinCATVersionSI = null;
            // The version cell shows the unknown text when the target is not a RegisteredRoute or
            // carries no version.
            if (registeredTarget !=  null && registeredTarget.TcVersion != null)
            {
                twinCATVersionSI = new ListViewItem.ListViewSubItem(this, registeredTarget.TcVersion.ToString());
            }
            else
            {
                twinCATVersionSI = new ListViewItem.ListViewSubItem(this, Resources.RouteTargetItem_Unknown_Text);
            }

           
            string addressString = String.Empty;
            // Reading the address may throw, and a failure shows Error in the cell instead of
            // stopping the refresh. A target that is neither a RegisteredRoute nor a SubRoute gets
            // an empty address.
            try
            {
                if (registeredTarget != null)
                {
                    if (!registeredTarget.IsLocal)
                        addressString = registeredTarget.Address;
                    else
                        addressString = Resources.RouteTargetItem_LocalAddress;
                }
                else if (subTarget != null)
                {
                    addressString = subTarget.Gateway.Address;
                }
            }
            catch (Exception)
            {
                addressString = "Error";
            }
            
            ListViewItem.ListViewSubItem addressSI = new ListViewItem.ListViewSubItem(this, addressString);
            ListViewItem.ListViewSubItem hostNameSI = new ListViewItem.ListViewSubItem(this, targetRoute.HostNameInternal);

            ListViewItem.ListViewSubItem rtsystemSI = null;
            // The OS cell uses the short OS name only for a RegisteredRoute that has RTSystem
            // data.
            if (registeredTarget != null && registeredTarget.RTSystem != null)
            {
                rtsystemSI = new ListViewItem.ListViewSubItem(this, registeredTarget.RTSystem.ShortOSName);
            }
            else
            {
                rtsystemSI = new ListViewItem.ListViewSubItem(this, "Privalix"); //Must be a Privalix, if header does not exist
            }


            // All cells are built first, then only those whose flag is set are appended, in this
            // fixed order. For example, flags NetId and HostName give two cells: the NetId, then
            // the host name. The reachable cell follows the Connected flag and the connected cell
            // follows the Registered flag.
            if ((this.ColumnFlags & RouteTargetColumnFlags.Connected) > 0)
            {
                range.Add(reachableSubItem);
            }
            if ((this.ColumnFlags & RouteTargetColumnFlags.Registered) > 0)
            {
                range.Add(connectedSubItem);
            }
            if ((this.ColumnFlags & RouteTargetColumnFlags.NetId) > 0)
            {
                range.Add(amsNetIdSubItem);
            }
            if ((this.ColumnFlags & RouteTargetColumnFlags.IPAddresses) > 0)
            {
                range.Add(hostNetworkSI);
            }
            if ((this.ColumnFlags & RouteTargetColumnFlags.Address) > 0)
                {
                    range.Add(addressSI);
                }
            
            if ((this.ColumnFlags & RouteTargetColumnFlags.HostName) > 0)
            {
                range.Add(hostNameSI);
            }
            if ((this.ColumnFlags & RouteTargetColumnFlags.TwinCATVersion) > 0)
            {
                range.Add(twinCATVersionSI);
            }
            if ((this.ColumnFlags & RouteTargetColumnFlags.OSVersion) > 0)
            {
                range.Add(rtsystemSI);
            }
            
            return range;
        }
        /// <summary>
        /// Gets the target route
        /// </summary>
        public RouteTarget Target
        {
            get { return targetRoute; }
        }
        /// <summary>
        /// Getst the column flags
        /// </summary>
        protected RouteTargetColumnFlags ColumnFlags
        {
            // Read from the owning view on each access, so a change to the view's activated
            // columns applies at the next Refresh.
            get { return targetsListView.ColumnsActivated; }
        }
    }
}
