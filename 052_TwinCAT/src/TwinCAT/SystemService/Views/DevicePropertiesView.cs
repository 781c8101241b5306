/*
 * Property page for a route target that rebuilds its content on every activation. When
 * systemService reports the target reachable, a DeviceInfoControl fills the page; otherwise a
 * RouteTargetInfoControl for the target does. On deactivation the child controls are disposed and
 * removed, so each activation starts from an empty page.
 */
using System.Windows.Forms;
using TwinCAT.Ads.TypeSystem;
using TwinCAT.Obreren;
using TwinCAT.Ads;
using TwinCAT.SystemManager;
using TwinCAT.SystemService.UI;

namespace TwinCAT.SystemService.Views
{
    public partial class DevicePropertiesView : SystemServiceTargetBaseControl
    {
        public DevicePropertiesView()
        {
            InitializeComponent();
        }

        protected override void OnActivate(RouteTarget target)
        {
            base.OnActivate(target);

            // Layout is suspended while the children are swapped, and resumed in finally so it
            // comes back on even if creating a control throws.
            this.SuspendLayout();
            try
            {
                // Clears any leftover children so only one control fills the page.
                this.Controls.Clear();

                // Reachability decides which control is shown; both are docked to fill the page.
                if(systemService.IsReachable(target))
                {
                    TwinCAT.SystemService.UI.DeviceInfoControl control = new TwinCAT.SystemService.UI.DeviceInfoControl();
                    control.RouteTarget = target;
                    control.Dock = System.Windows.Forms.DockStyle.Fill;
                    this.Controls.Add(control);
                }
                else
                {
                    RouteTargetInfoControl routeInfo = new RouteTargetInfoControl();
                    routeInfo.RouteTarget = target;
                    routeInfo.Dock = System.Windows.Forms.DockStyle.Fill;
                    this.Controls.Add(routeInfo);
                }
            }
            finally
            {
                this.ResumeLayout();
            }
        }

        protected override void OnDeactivate()
        {
            try
            {
                this.SuspendLayout();
                foreach (Control control in this.Controls)
                    control.Dispose();
                // Clearing after disposal leaves no disposed control in the collection for the
                // next activation.
                this.Controls.Clear();
            }
            finally
            {
                this.ResumeLayout();
            }

            // Base deactivation runs only after the children are disposed and removed.
            base.OnDeactivate();
        }
    }
}
