/*
 * A fixed-size dialog with one IP address editor for a route's gateway, and OK and Cancel buttons
 * that close it with their results. The caller reads Gateway after the dialog closes, and can lock
 * the editor through ReadOnly.
 */
namespace TwinCAT.SystemService.UI
{
    using System.Net;
    using System.Windows.Forms;
    using TwinCAT.UI;

    /// <summary>The extended settings of a route: its gateway address (read-only unless the route may be changed).</summary>
    public class RouteControlExtendedForm : Form
    {
        private readonly IPAddressControl _gateway = new IPAddressControl();

        public RouteControlExtendedForm()
        {
            this.Text = "Extended";
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.StartPosition = FormStartPosition.CenterParent;
            this.ClientSize = new System.Drawing.Size(300, 80);
            Button ok = new Button { Text = "OK", DialogResult = DialogResult.OK };
            Button cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
            TableLayoutPanel panel = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 2 };
            panel.Controls.Add(new Label { Text = "Gateway:", AutoSize = true }, 0, 0);
            panel.Controls.Add(_gateway, 1, 0);
            panel.Controls.Add(ok, 0, 1);
            panel.Controls.Add(cancel, 1, 1);
            this.Controls.Add(panel);
            // These two settings let Enter and Escape close the dialog with OK or Cancel.
            this.AcceptButton = ok;
            this.CancelButton = cancel;
        }

        /// <summary>Gets or sets the gateway (null for none).</summary>
        public IPAddress Gateway
        {
            // An empty editor text means no gateway, so null is returned instead of the control's
            // IP value.
            get { return _gateway.Text.Length == 0 ? null : _gateway.IP; }
            set { _gateway.IP = value; }
        }

        public bool ReadOnly
        {
            get { return _gateway.ReadOnly; }
            set { _gateway.ReadOnly = value; }
        }
    }
}
