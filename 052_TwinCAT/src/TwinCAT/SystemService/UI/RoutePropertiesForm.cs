namespace TwinCAT.SystemService.UI
{
    using System.Windows.Forms;

    /// <summary>The properties of a route target whose system service does not answer: the route's own properties.</summary>
    public class RoutePropertiesForm : Form
    {
        public RoutePropertiesForm(RouteTarget target)
        {
            this.Text = target.Name;
            this.StartPosition = FormStartPosition.CenterParent;
            this.ClientSize = new System.Drawing.Size(380, 300);
            this.Controls.Add(new RouteTargetInfoControl { RouteTarget = target, Dock = DockStyle.Fill });
        }
    }
}
