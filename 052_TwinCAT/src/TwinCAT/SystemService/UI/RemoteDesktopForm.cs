/*
 * Opens a remote desktop session to a registered route as soon as the form is built. The
 * constructor first makes sure the route carries runtime system data. If that data is missing, it
 * runs a discovery search for the route's NetId. It then picks a CE host control for Windows CE
 * targets and a remote desktop control for all others, lays it out and wires its events. Finally
 * it connects with the given credentials. After that, the control's events drive the form: a
 * disconnect that the form did not cause closes it, and the control's size sets the form's client
 * area.
 */
using System;
using System.Windows.Forms;
using System.ComponentModel;
using TwinCAT.Core;
using TwinCAT.SystemService.Properties;
using System.Globalization;
using TwinCAT.Management;
using System.Security.Principal;

namespace TwinCAT.SystemService.UI
{
    #region Local Remote Desktop Form

    /// <summary>
    /// Remote desktop form for a local route.
    /// </summary>
    /// <remarks>
    /// Please note: This form can also be used to connect to a remote client, if the local routing table contains
    /// a proper route.
    /// </remarks>
    public class RemoteDesktopForm : SystemServiceBaseForm
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Set in OnClosing and cleared in OnClosed, so the Disconnected handler can tell a
        /// disconnect caused by closing this form from one that comes from the remote side.
        /// </summary>
        private bool _closing = false;
        private bool _connecting = false;
        private bool _connected = false;

        private RemoteDesktopBase remoteDesktopControl1;

        #region Form Implementation

        /// <summary>
        /// Throws ArgumentNullException for a null target and NotSupportedException for any
        /// RouteTarget that is not a RegisteredRoute.
        /// </summary>
        public RemoteDesktopForm(RouteTarget target, string userName, string password)
        {
            if (target == null)
                throw new ArgumentNullException("target");

            RegisteredRoute route = target as RegisteredRoute;
            if (route == null)
                throw new NotSupportedException();

            // The search is by NetId, and its result is adopted only when it has exactly one entry
            // that is a RegisteredRoute. Zero hits, several hits or a hit of another type leave
            // the route unchanged, so the check below throws.
            if (route.RTSystem.IsEmpty)
            {
                RouteTargetCollection searchResult = systemService.SearchTargets(RouteTarget.Local as IRouteInfo, target.NetId, communicationService.DiscoveryDuration, true, true, new NullProgress());
                if (searchResult.Count == 1)
                {
                    RegisteredRoute candidateRoute = searchResult[0] as RegisteredRoute;
                    if (candidateRoute != null)
                        route = candidateRoute;
                }
            }
            // Still no runtime system data after the search, so the route's "g" text goes into the
            // error message.
            if (route.RTSystem.IsEmpty)
            {
                throw new ArgumentException(
                    string.Format(CultureInfo.CurrentCulture, Resources.RemoteDesktopForm_NoRTSystem_Error, route.ToString("g")));
            }

            if (route.RTSystem.IsPrivalixSystem)
            {
                throw new ErrorException("Platform doesn't support a remote desktop protocol");
            }

            // The control must exist before InitializeComponentCustom, which sets its location,
            // size and name.
            PlatformID platform = route.RTSystem.WindowsOS.Platform;
            if (platform == PlatformID.WinCE)
                remoteDesktopControl1 = new CERHostControl();
            else
                remoteDesktopControl1 = new RemoteDesktopControl();

            this.InitializeComponentCustom();
            
            // All handlers are attached before Connect is called at the end of the constructor, so
            // events raised while connecting reach this form.
            this.remoteDesktopControl1.LoginComplete += new System.EventHandler(this.remoteDesktopControl1_LoginComplete);
            this.remoteDesktopControl1.LogonError += new System.EventHandler(this.remoteDesktopControl1_LogonError);
            remoteDesktopControl1.Connected += new EventHandler(remoteDesktopControl1_Connected);
            remoteDesktopControl1.Connecting += new EventHandler(remoteDesktopControl1_Connecting);
            remoteDesktopControl1.Disconnected += new EventHandler(remoteDesktopControl1_Disconnected);
            remoteDesktopControl1.SizeChanged += new EventHandler(remoteDesktopControl1_SizeChanged);
            // Replaces the placeholder caption set in InitializeComponentCustom with one naming
            // the route.
            this.Text = string.Format(CultureInfo.CurrentCulture, Resources.RemoteDesktopForm_Caption, route.ToString("g"));

            remoteDesktopControl1.TargetSystem = route;
            remoteDesktopControl1.Connect(userName, password);
        }

        /// <summary>
        /// _connected is cleared even when the form is already disposed. The form is closed only
        /// for a disconnect from the session itself, not for one raised while the form is closing.
        /// </summary>
        void remoteDesktopControl1_Disconnected(object sender, EventArgs e)
        {
            _connected = false;

            if (this.IsDisposed)
                return;

            if (!_closing && this.Handle != IntPtr.Zero)
            {
                // disconnect via rdp -> quit
                this.Close();                
            }
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            // Raised before base.OnClosing, so any disconnect triggered during closing sees the
            // flag and does not call Close again.
            _closing = true;
            base.OnClosing(e);            
        }
        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            // Cleared only after the Closed event has run.
            _closing = false;
        }

        private bool IsConnecting
        {
            get
            {
                return _connecting;
            }
        }

        void remoteDesktopControl1_Connecting(object sender, EventArgs e)
        {
            _connecting = true;
        }

        void remoteDesktopControl1_Connected(object sender, EventArgs e)
        {
            _connecting = false;
            _connected = true;
        }

        private void remoteDesktopControl1_LogonError(object sender, System.EventArgs e)
        {
        }

        private void remoteDesktopControl1_LoginComplete(object sender, System.EventArgs e)
        {
        }

        private void remoteDesktopControl1_SizeChanged(object sender, EventArgs e)
        {
            // The form follows the session's size, because with a fixed dialog border the user
            // cannot resize it.
            this.ClientSize = remoteDesktopControl1.Size;
        }

        #endregion // Form Implementation

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the layout in code because the control's type is chosen at run time. Layout is
        /// suspended around the property changes.
        /// </summary>
        private void InitializeComponentCustom()
        {
            this.SuspendLayout();

            this.remoteDesktopControl1.Location = new System.Drawing.Point(10, 10);
            this.remoteDesktopControl1.Name = "remoteDesktopControl1";
            // Initial session area of 800 by 600, set inside an 830 by 629 client area with a 10
            // pixel offset.
            this.remoteDesktopControl1.Size = new System.Drawing.Size(800, 600);
            this.remoteDesktopControl1.TabIndex = 0;
            //
            // RemoteDesktopForm
            //
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(830, 629);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MinimizeBox = false;
            this.MaximizeBox = false;
            this.Controls.Add(this.remoteDesktopControl1);
            this.Name = "RemoteDesktopForm";
            this.Text = "RemoteDesktopForm";
            this.ResumeLayout(false);

        }

        #region Form Overrides
        /// <summary>
        /// Raises the <see cref="E:System.Windows.Forms.Form.SizeChanged"></see> event.
        /// </summary>
        /// <param name="e">An <see cref="T:System.EventArgs"></see> that contains the event data.</param>
        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
        }
        #endregion //Form Overrides
    }
    #endregion // Local Remote Desktop Form
}
