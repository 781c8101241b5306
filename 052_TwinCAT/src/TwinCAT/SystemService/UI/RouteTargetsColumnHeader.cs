using System.Collections;
using System.Collections.Generic;
using System.Windows.Forms;
using TwinCAT.Network;
using TwinCAT.SystemService.Properties;
using TwinCAT.Utilities.UI;
using TwinCAT.Ads;

namespace TwinCAT.SystemService.UI
{
    /// <summary>
    /// ColumnHeader for the listview
    /// </summary>
    public class RouteTargetsColumnHeader : ColumnHeader
    {
        IComparer _sorter;
        public RouteTargetsColumnHeader()
        {
            // A width of -1 makes Windows Forms size the column to its longest item.
            this.Width = -1;
        }
        /// <summary>
        /// Gets/sets the sorter to use directly
        /// </summary>
        public System.Collections.IComparer Sorter
        {
            // The sorter is attached to the column header here. Sorting with it is left to the
            // view.
            get { return _sorter; }
            set{_sorter = value;}
        }
    }
}
