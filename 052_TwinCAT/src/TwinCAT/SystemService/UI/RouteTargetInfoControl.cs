/*
 * Shows a route target in a property grid with its help pane and toolbar hidden. Setting
 * RouteTarget hands the object to the grid, which lists its properties; null leaves the grid
 * empty.
 */
namespace TwinCAT.SystemService.UI
{
    using System.Windows.Forms;

    /// <summary>Shows the properties of a route target (read-only).</summary>
    public class RouteTargetInfoControl : UserControl
    {
        private readonly PropertyGrid _grid = new PropertyGrid { Dock = DockStyle.Fill, HelpVisible = false, ToolbarVisible = false };
        private RouteTarget _target;

        public RouteTargetInfoControl()
        {
            this.Controls.Add(_grid);
        }

        public RouteTarget RouteTarget
        {
            get { return _target; }
            set
            {
                _target = value;
                _grid.SelectedObject = value;
            }
        }
    }
}
