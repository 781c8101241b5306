namespace TwinCAT.SystemService.UI
{
    using System.Windows.Forms;

    /// <summary>The properties of a route target whose system service answers: what it tells of its device.</summary>
    public class DeviceInfoPropertiesForm : Form
    {
        public DeviceInfoPropertiesForm(RouteTarget target)
        {
            this.Text = target.Name;
            this.StartPosition = FormStartPosition.CenterParent;
            this.ClientSize = new System.Drawing.Size(380, 200);
            this.Controls.Add(new DeviceInfoControl { RouteTarget = target, Dock = DockStyle.Fill });
        }
    }
}
