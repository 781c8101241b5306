/*
 * Shows one route target per list item together with its live ADS state. The state is read by
 * NetId from a DeviceStateObserver that the items share. Two comparers order items by the name of
 * that state, one ascending and one descending. When the SystemState column is active,
 * CreateSubItems adds the state sub-item. Refresh then fills in its text and colours and sets the
 * item's icon from the same state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using TwinCAT.Ads;
using TwinCAT.Core;
using TwinCAT.Management;
using TwinCAT.PlugInFramework;
using TwinCAT.SystemService.Properties;

namespace TwinCAT.SystemService.UI
{
    #region Ascending AdsState Sorter

    /// <summary>
    /// Sorter for TwinCAT Ads State.
    /// </summary>
    public class AscendingAdsStateSorter : IComparer
    {
        #region IComparer Members

        /// <summary>
        /// Compares the s.
        /// </summary>
        /// <param name="x">The x.</param>
        /// <param name="y">The y.</param>
        /// <returns>The sequention result.</returns>
        public int Compare(object x, object y)
        {
            // Compares the state names as case-insensitive ordinal text, not the numeric enum
            // values, so the order is alphabetical, e.g. Config, Run, Stop. Both arguments must be
            // RemoteSystemItem, or the cast throws InvalidCastException.
            IComparer comparer = System.StringComparer.OrdinalIgnoreCase;
            return comparer.Compare(((RemoteSystemItem)x).AdsState.ToString(), ((RemoteSystemItem)y).AdsState.ToString());
        }

        #endregion // IComparer Members
    }
    #endregion // Ascending AdsState Sorter


    #region Descending AdsState Sorter

    /// <summary>
    /// Sorter for TwinCAT Ads State.
    /// </summary>
    public class DescendingAdsStateSorter : IComparer
    {
        #region IComparer Members

        /// <summary>
        /// Compares the s.
        /// </summary>
        /// <param name="x">The x.</param>
        /// <param name="y">The y.</param>
        /// <returns>The sequention result.</returns>
        public int Compare(object x, object y)
        {
            IComparer comparer = System.StringComparer.OrdinalIgnoreCase;
            // Same comparison with the arguments swapped, which reverses the order.
            return comparer.Compare(((RemoteSystemItem)y).AdsState.ToString(), ((RemoteSystemItem)x).AdsState.ToString());
        }

        #endregion // IComparer Members
    }
    #endregion // Descending AdsState Sorter

    #region RemoteSystemItem

    /// <summary>
    /// Implements the <see cref="RouteTargetsListView"/> item.
    /// </summary>
    public class RemoteSystemItem : RouteTargetItem
    {
        #region Fields

        /// <summary>
        /// The observer shared by the whole list view; the constructor rejects null.
        /// </summary>
        private DeviceStateObserver _remoteSystemWatcher;
        /// <summary>
        /// Created only by CreateSubItems under the SystemState column flag, and written by Refresh
        /// only under that same flag.
        /// </summary>
        private ListViewItem.ListViewSubItem _stateSubItem;

        #endregion // Fields

        #region Ctor

        /// <summary>
        /// Initializes a new instance of <see cref="RemoteSystemItem"/>.
        /// </summary>
        /// <param name="target">The system route.</param>
        /// <param name="watcher">The remote system watcher.</param>
        public RemoteSystemItem(RouteTarget target, DeviceStateObserver watcher, SystemStateListView view)
        {
            this.targetRoute = target;
            this.targetsListView = view;
            this.Text = target.Name;
            if (watcher == null)
                throw new ArgumentNullException("watcher");
            this._remoteSystemWatcher = watcher;
            // Lets the state sub-item keep the back and fore colours that Refresh gives it,
            // instead of taking the item's style.
            base.UseItemStyleForSubItems = false;
        }
        #endregion // Ctor

        #region Properties

        /// <summary>
        /// Gets or sets the remote system watcher. This is the watch being used for determine
        /// the device state.
        /// </summary>
        /// <value>The remote system watcher.</value>
        public DeviceStateObserver RemoteSystemWatcher
        {
            get { return this._remoteSystemWatcher; }
        }
        #endregion // Properties

        #region Overrides

        /// <summary>
        /// Refreshes this item.
        /// </summary>
        public override void Refresh()
        {
            base.Refresh();

            // Invalid is the fallback if there is no watcher.
            AdsState state = AdsState.Invalid;

            if (_remoteSystemWatcher != null)
            {
                // The watcher is indexed by the route's NetId.
                state = _remoteSystemWatcher[this.targetRoute.NetId];
            }

            // The icon follows the state whether or not the state column is shown.
            this.ImageIndex = PlugInFramework.SingletonPlugIn<SystemServiceIconManager>.Instance.GetImageIndex(state);

            // Bitwise test of the SystemState bit in the item's column flags.
            if((ColumnFlags & RouteTargetColumnFlags.SystemState) > 0)
            {
                this._stateSubItem.Text = this.getStateText(state);

                // Colour scheme: Stop is orange-red, Config is blue with white text, Error is red
                // and Run is green. Any other state, including Invalid and Init, is yellow; all
                // except Config use black text.
                switch (state)
                {
                    case AdsState.Stop:
                        {
                            this._stateSubItem.BackColor = Color.OrangeRed;
                            this._stateSubItem.ForeColor = Color.Black;
                        }
                        break;
                    case AdsState.Config:
                        {
                            this._stateSubItem.BackColor = Color.Blue;
                            this._stateSubItem.ForeColor = Color.White;
                        }
                        break;
                    case AdsState.Error:
                        {
                            this._stateSubItem.BackColor = Color.Red;
                            this._stateSubItem.ForeColor = Color.Black;
                        }
                        break;
                    case AdsState.Run:
                        {
                            this._stateSubItem.BackColor = Color.Green;
                            this._stateSubItem.ForeColor = Color.Black;
                        }
                        break;
                    default:
                        {
                            this._stateSubItem.BackColor = Color.Yellow;
                            this._stateSubItem.ForeColor = Color.Black;
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Returns localized resource text for the six listed states; any other value falls back to
        /// its enum name.
        /// </summary>
        private string getStateText(AdsState state)
        {
            string text = state.ToString();
            switch (state)
            {
                case AdsState.Invalid:
                    text = Resources.AdsState_Invalid;
                    break;
                case AdsState.Init: text = Resources.AdsState_Init; break;
                case AdsState.Stop: text = Resources.AdsState_Stop; break;
                case AdsState.Config: text = Resources.AdsState_Config; break;
                case AdsState.Run: text = Resources.AdsState_Run; break;
                case AdsState.Error: text = Resources.AdsState_Error; break;
            }
            return text;
        }

        /// <summary>
        /// Gets the state of the Ads.
        /// </summary>
        /// <value>The state of the Ads.</value>
        public AdsState AdsState
        {
            get
            {
                // Read live from the watcher on every call, so the sorters order items by the
                // current state rather than by the text last shown.
                return this._remoteSystemWatcher[this.targetRoute.NetId];
            }
        }

        /// <summary>
        /// Factory method to CreateSubItems.
        /// </summary>
        /// <remarks>Overwrite this factory method if you need aditional columns.</remarks>
        /// <returns>List of <see cref="T:ListViewItem.ListViewSubItem"/></returns>
        protected override List<ListViewItem.ListViewSubItem> CreateSubItems()
        {
            // The state sub-item is inserted at the front of the base list. It shows the enum name
            // of Invalid until the first Refresh replaces it with resource text.
            var list = base.CreateSubItems();

            if((this.ColumnFlags & RouteTargetColumnFlags.SystemState) > 0)
            {
                this._stateSubItem = new ListViewItem.ListViewSubItem(this, AdsState.Invalid.ToString());
                list.Insert(0, this._stateSubItem);
            }
            return list;
        }
        #endregion // Overrides
    }
    #endregion
}
