/*
 * Hosts an external executable inside this control to show a remote desktop of a target system.
 * Connect checks the target route held by the base class and ends any running session. It then has
 * createHost build a fresh ExeHostingControl whose command line carries the target address and an
 * optional password, and only then starts it. Disconnect and Dispose stop the host and remove the
 * child control through destroyHost. The Exited handler reports a disconnect when the hosted
 * process ends on its own, and the base class's desktopConnected flag decides whether either path
 * raises OnDisconnected.
 */
#region Using Directives

using System;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Principal;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Drawing;
using System.Windows.Forms;

using TwinCAT;
using TwinCAT.Ads;
using TwinCAT.Core;
using TwinCAT.Network;
using TwinCAT.Utilities;

using TwinCAT.BaseUI;
using AxMSTSCLib;


#endregion Using Directives

namespace TwinCAT.SystemService.UI
{
    #region CERHostControl

    /// <summary>
    /// Summary description for CERHostControl.
    /// </summary>
    public class CERHostControl :  RemoteDesktopBase
    {
        #region Members

        private System.ComponentModel.IContainer components;
        /// <summary>
        /// Created anew by createHost on each connect and set to null by destroyHost, so it is null
        /// before the first connect and after each teardown.
        /// </summary>
        private ExeHostingControl exeHostingControl1;

        #endregion Members

        #region Constructors

        #region CERHostControl()

        /// <summary>
        /// Constructor
        /// </summary>
        public CERHostControl()
        {
            InitializeComponent();
        }

        #endregion CERHostControl()

        #endregion Constructors

        #region Properties

        /// <summary>
        /// Gets/sets the setting to Autosize the Host
        /// </summary>
        public override bool  AutoAdjust
        {
            // Always reports false and the setter discards the value; the hosted control fills
            // this control through DockStyle.Fill instead.
            get
            {
                return false;
            }
            set
            {
            }
        }
        #endregion Properties

        #region Methods

        #region public  void Connect(string user, SecureString password)

        /// <summary>
        /// The user name is ignored, because the hosted executable receives only an address and an
        /// optional password.
        /// </summary>
        public override void Connect(string userName, SecureString password)
        {
            Connect(password);
        }

        #endregion public  void Connect(string user, SecureString password)

        #region public  void Connect(SecureString password)

        /// <summary>
        /// Works in a fixed order: validate the target, end any existing session, raise
        /// OnConnecting, build the host, start it, then raise OnConnected. If a check throws, no
        /// event is raised and no host is created.
        /// </summary>
        public  void Connect(SecureString password)
        {
            if (targetRoute == null)
            {
                throw (new TwinCAT.Core.ErrorException("Target system not specified!"));
            }

            // Only a RegisteredRoute is checked for the WindowsCE platform; any other RouteTarget
            // passes without a platform check.
            if ((targetRoute as RegisteredRoute) != null)
            {
                RegisteredRoute rr = (targetRoute as RegisteredRoute);
                if (rr.RTSystem.Platform != RTPlatform.WindowsCE)
                {
                    throw (new TwinCAT.Core.ErrorException("Target system is not WindowsCE"));
                }
            }

            if (desktopConnected)
            {
                Disconnect();
            }

            OnConnecting();

            createHost(targetRoute, password);
            // exeHostingControl1 exists only after createHost, which also sets the executable name
            // and arguments used when it starts.
            exeHostingControl1.Connect();
            OnConnected();
        }

        #endregion public  void Connect(SecureString password)

        #region private void exeHostingControl1_Exited(object sender, System.EventArgs e)

        /// <summary>
        /// Skips all work once this control is disposed, and raises OnDisconnected only while a
        /// session is flagged as connected. Exceptions from subscribers are reported instead of
        /// propagating to the host's event.
        /// </summary>
        private void exeHostingControl1_Exited(object sender, System.EventArgs e)
        {
            if (IsDisposed)
            {
                return;
            }
            try
            {
                if (desktopConnected)
                {
                    OnDisconnected();
                }
            }
            catch (Exception ex)
            {
                Report.ReportError(ex);
            }
        }

        #endregion private void exeHostingControl1_Exited(object sender, System.EventArgs e)

        #region public  override void Disconnect()

        /// <summary>
        /// Does nothing unless a session is flagged as connected. The host is torn down only if it
        /// exists, but OnDisconnected is raised either way once the flag is set.
        /// </summary>
        public override void Disconnect()
        {
            if (desktopConnected)
            {
                if (exeHostingControl1 != null)
                {
                    exeHostingControl1.Disconnect();
                    // destroyHost unsubscribes Exited before disposing, so an Exited event raised
                    // during disposal no longer reaches exeHostingControl1_Exited.
                    destroyHost();
                }
                OnDisconnected();
            }
        }

        #endregion public  override void Disconnect()

        #region private void createHost(RouteTarget targetSystem, SecureString password)

        private void createHost(RouteTarget targetSystem, SecureString password)
        {
            this.exeHostingControl1 = new TwinCAT.BaseUI.ExeHostingControl();

            this.SuspendLayout();

            this.exeHostingControl1.Dock = DockStyle.Fill;
            this.exeHostingControl1.ExecuteableName = "CERHOST.exe";
            string arguments = String.Empty;

            // The address comes from the registered address if there is one, else the host name,
            // else the IP of the first network interface, so in that last case NetworkInterfaces
            // must not be empty.
            if (targetSystem.IsAddressRegistered)
            {
                arguments = targetSystem.AddressRegistered;
            }
            else
            {
                if (targetSystem.IsHostNameSpecified)
                {
                    arguments = targetSystem.HostName;
                }
                else
                {
                    arguments = targetSystem.NetworkInterfaces[0].IP.ToString() ;
                }
            } 

            string securePassword = String.Empty;
            if (password != null)
            {
                // The native BSTR copy is zeroed and freed in finally, even if reading it as a
                // managed string throws.
                IntPtr bstrPtr = IntPtr.Zero;
                try
                {
                    bstrPtr = System.Runtime.InteropServices.Marshal.SecureStringToBSTR(password);
                    securePassword = System.Runtime.InteropServices.Marshal.PtrToStringBSTR(bstrPtr); 
                }
                finally
                {
                    System.Runtime.InteropServices.Marshal.ZeroFreeBSTR(bstrPtr);
                }
            }


            // A null or empty password leaves the address alone as the arguments; otherwise
            // address A and password P become "A P".
            if (securePassword != string.Empty)
            {
                this.exeHostingControl1.Arguments = string.Format(CultureInfo.InvariantCulture, "{0} {1}", arguments, securePassword);
            }
            else
            {
                this.exeHostingControl1.Arguments = arguments;
            }


            this.exeHostingControl1.Location = new System.Drawing.Point(0, 0);
            this.exeHostingControl1.Name = "exeHostingControl1";
            // Only an initial size; DockStyle.Fill resizes the host to this control's client area
            // when layout runs.
            this.exeHostingControl1.ClientSize = new System.Drawing.Size(1280, 1024);
            this.exeHostingControl1.TabIndex = 0;

            this.exeHostingControl1.Dock = DockStyle.Fill;

            this.Controls.Add(this.exeHostingControl1);

            base.ResumeLayout(false);

            this.exeHostingControl1.Exited += new System.EventHandler(this.exeHostingControl1_Exited);
        }

        #endregion private void createHost(RouteTarget targetSystem, SecureString password)

        #region private void destroyHost()

        /// <summary>
        /// Undoes createHost and clears the field, so a later Disconnect skips the host teardown.
        /// </summary>
        private void destroyHost()
        {
            exeHostingControl1.Exited -= new System.EventHandler(this.exeHostingControl1_Exited);

            this.SuspendLayout();

            this.Controls.Remove(exeHostingControl1);
            exeHostingControl1.Dispose();
            exeHostingControl1 = null;
            this.ResumeLayout(false);
        }

        #endregion private void destroyHost()

        #region protected override void OnSizeChanged(EventArgs e)

        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
        }

        #endregion protected override void OnSizeChanged(EventArgs e)

        #endregion Methods

        #region Designer

        #region protected override void Dispose( bool disposing )

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Ends any active hosted session before the container is disposed.
                Disconnect();
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        #endregion protected override void Dispose( bool disposing )

        #region Component Designer generated code

        #region  void InitializeComponent()

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.SuspendLayout();
            this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 16F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Name = "CERHostControl";
            this.Size = new System.Drawing.Size(689, 549);
            this.ResumeLayout(false);
        }

        #endregion  void InitializeComponent()

        #endregion Component Designer generated code
        #endregion Designer
    }
    #endregion CERHostControl
}
