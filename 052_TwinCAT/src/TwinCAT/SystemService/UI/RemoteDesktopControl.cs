/*
 * Hosts the remote desktop ActiveX client filling the control and turns its events into the base
 * class's Connected, Disconnected, LoginComplete and LogonError events. Connect checks the target;
 * if a live session exists, it saves a pending connect and starts a disconnect, and OnDisconnected
 * posts that connect once the client reports the session ended. The requested resolution is chosen
 * from the client area at construction and on each resize while AutoAdjust is on. It is only
 * pushed to the client just before rdp.Connect.
 */
namespace TwinCAT.SystemService.UI
{
    using System;
    using System.ComponentModel;
    using System.Drawing;
    using System.Windows.Forms;

	using TwinCAT.Core;
	using TwinCAT.SystemService;
	using TwinCAT.Ads;
	using TwinCAT.Security;
	using TwinCAT.Utilities;
    using TwinCAT.Management;
    using System.Globalization;
    using System.Security;


	/// <summary>
	/// RDP implements a visual component to connect to a remote desktop
	/// </summary>
    public class RemoteDesktopControl : RemoteDesktopBase
    {
        private System.ComponentModel.IContainer components;
        /// <summary>
        /// Requested resolution; it takes effect only at the next Connect.
        /// </summary>
        private Size _desktopSize = new Size(640,480);
        /// <summary>
        /// Last size written to the client; it starts as 0 by 0, so the first SetDesktopSize always
        /// writes.
        /// </summary>
        private Size _actualDesktopSize;
        /// <summary>
        /// Set by Disconnect and cleared by the OnDisconnected override; read only through
        /// IsDisconnecting.
        /// </summary>
        private bool _disconnecting = false;
        private bool _autoAdjust = true;
        /// <summary>
        /// Connect waiting for the control to report the end of the previous session.
        /// </summary>
        private MethodInvoker _pendingConnect;

        /// <summary>
        /// Created in InitializeComponent, which must run before any handler is attached to it.
        /// </summary>
        private AxMSTSCLib.AxMsTscAxNotSafeForScripting rdp;

        /// <summary>
        /// Initializes a RDP control
        /// </summary>
        public RemoteDesktopControl()
        {
            InitializeComponent();

            //Hook up all of the events on this component

            rdp.OnConfirmClose += new AxMSTSCLib.IMsTscAxEvents_OnConfirmCloseEventHandler(rdp_OnConfirmClose);
            rdp.OnWarning += new AxMSTSCLib.IMsTscAxEvents_OnWarningEventHandler(rdp_OnWarning);
            rdp.OnFatalError += new AxMSTSCLib.IMsTscAxEvents_OnFatalErrorEventHandler(rdp_OnFatalError);

            rdp.OnConnected += new EventHandler(rdp_OnConnected);
            rdp.OnConnecting += new EventHandler(rdp_OnConnecting);
            rdp.OnDisconnected += new AxMSTSCLib.IMsTscAxEvents_OnDisconnectedEventHandler(rdp_OnDisconnected);
            rdp.OnLoginComplete += new EventHandler(rdp_OnLoginComplete);
            rdp.OnLogonError += new AxMSTSCLib.IMsTscAxEvents_OnLogonErrorEventHandler(rdp_OnLogonError);

            // Computed only after InitializeComponent has given the control its designer size.
            _desktopSize = GetOptimalDesktopSize();
        }

        /// <summary>
        /// Fatal errors and warnings are only reported; neither changes the connection state.
        /// </summary>
        void rdp_OnFatalError(object sender, AxMSTSCLib.IMsTscAxEvents_OnFatalErrorEvent e)
        {
            Report.ReportError(string.Format(CultureInfo.CurrentCulture,"Remote Desktop Protocol FatalError {0}",e.errorCode));
        }

        void rdp_OnWarning(object sender, AxMSTSCLib.IMsTscAxEvents_OnWarningEvent e)
        {
            Report.ReportWarning(string.Format(CultureInfo.CurrentCulture,"Remote Desktop Protocol Warning {0}",e.warningCode));
        }

        /// <summary>
        /// Always agrees to the client's close request.
        /// </summary>
        bool rdp_OnConfirmClose(object sender, AxMSTSCLib.IMsTscAxEvents_OnConfirmCloseEvent e)
        {
            return true;
        }

        /// <summary>
        /// Reports the code, then raises LogonError so listeners can react.
        /// </summary>
        void rdp_OnLogonError(object sender, AxMSTSCLib.IMsTscAxEvents_OnLogonErrorEvent e)
        {
            Report.ReportError(string.Format(CultureInfo.CurrentCulture, "Logon Error {0}!", e.lError));
            OnLogonError();
        }

        void rdp_OnLoginComplete(object sender, System.EventArgs e)
        {
            OnLoginComplete();
        }

        /// <summary>
        /// Goes through the override, which clears the target and starts any pending connect.
        /// </summary>
        void rdp_OnDisconnected(object sender, AxMSTSCLib.IMsTscAxEvents_OnDisconnectedEvent e)
        {
            OnDisconnected();
        }

        /// <summary>
        /// Connecting is raised by Connect itself before the server is set, so nothing is raised
        /// here.
        /// </summary>
        void rdp_OnConnecting(object sender, EventArgs e)
        {
        }

        void rdp_OnConnected(object sender, EventArgs e)
        {
            OnConnected();
        }


        public override void Connect(string userName, SecureString password)
        {
            Connect(true, userName, password);
        }


        /// <summary>
        /// Every failure, including a missing or local target, is reported and turned into
        /// LogonError, so nothing propagates to the caller. With usePassword false, the client's
        /// user name and password are left as they were.
        /// </summary>
        internal void Connect(bool usePassword, string userName, SecureString password)
        {
            try
            {
                if (targetRoute == null)
                    throw new ErrorException("Target not specified");
                
                if (targetRoute == RegisteredRoute.Local)
                    throw new ErrorException("Cannot connect to local desktop!");

                if (desktopConnected == true)
                {
                    // The control ends its session asynchronously, so the connect continues
                    // once it reports the disconnect.
                    if (rdp.Connected > 0 && !rdp.IsDisposed)
                    {
                        // The target is captured because OnDisconnected sets targetRoute to null
                        // before the pending delegate runs. The password is copied so the retry
                        // does not depend on the caller's instance staying alive.
                        var target = targetRoute;
                        SecureString passwordCopy = (password != null) ? password.Copy() : null;
                        // When this runs, desktopConnected has already been cleared, so the call
                        // skips this branch and connects.
                        _pendingConnect = delegate
                        {
                            targetRoute = target;
                            Connect(usePassword, userName, passwordCopy);
                        };
                        // Returning here leaves the rest of the connect to the pending delegate.
                        Disconnect();
                        return;
                    }
                    // With no live session, Disconnect only calls the base OnDisconnected. That
                    // clears desktopConnected but keeps targetRoute, so the connect goes on with
                    // the same target.
                    Disconnect();
                }

                OnConnecting();

                rdp.Server = targetRoute.Address;

                if (usePassword == true)
                {
                    rdp.UserName = userName;

                    // And now the password
                    MSTSCLib.IMsTscNonScriptable passwd = (MSTSCLib.IMsTscNonScriptable)rdp.GetOcx();
                    string cleartextPassword = string.Empty;
                    IntPtr ptrNetworkCredential = IntPtr.Zero;

                    if (password != null)
                    {
                        try
                        {
                            ptrNetworkCredential = System.Runtime.InteropServices.Marshal.SecureStringToBSTR(password);
                            cleartextPassword = System.Runtime.InteropServices.Marshal.PtrToStringBSTR(ptrNetworkCredential);
                        }
                        finally
                        {
                            System.Runtime.InteropServices.Marshal.ZeroFreeBSTR(ptrNetworkCredential);
                        }
                    }
                    passwd.ClearTextPassword = cleartextPassword;
                }

                // Writes the size only if it differs from the last one written; for example, two
                // connects at 800 by 600 set the client's size only once.
                SetDesktopSize(_desktopSize);
                rdp.Connect();
            }
            catch (Exception ex)
            {
                Report.ReportError(ex);
                OnLogonError();
            }
        }


        private bool IsDisconnecting
        {
            get { return _disconnecting; }
        }


        /// <summary>
        /// Asks the client to end a live session; the end arrives later through rdp_OnDisconnected.
        /// A COM failure means the client cannot report it, so the override is called directly. The
        /// final base call clears desktopConnected and raises Disconnected once, because the base
        /// does nothing when already disconnected, but it keeps the target and any pending connect.
        /// </summary>
        public override void Disconnect()
        {
            if (desktopConnected == true)
            {
                _disconnecting = true;
                try
                {
                    short isConnected = rdp.Connected;
                    bool isDisposed = rdp.IsDisposed;

                    if ((isConnected > 0) && (!isDisposed))
                        rdp.Disconnect();
                }
                catch (System.Runtime.InteropServices.COMException)
                {
                    OnDisconnected();
                }

                catch (System.Runtime.InteropServices.InvalidComObjectException)
                {
                    OnDisconnected();
                }
            }
            base.OnDisconnected();
        }


        /// <summary>
        /// The pending delegate is taken and cleared before posting, so it runs at most once.
        /// BeginInvoke defers it until this event handler has returned.
        /// </summary>
        protected override void OnDisconnected()
        {
            _disconnecting = false;
            targetRoute = null;
            base.OnDisconnected();

            MethodInvoker pending = _pendingConnect;
            _pendingConnect = null;
            if (pending != null)
                BeginInvoke(pending);
        }


        protected override void Dispose(bool disposing)
        {
            if(disposing && components != null)
            {
                components.Dispose();
            }

            this.rdp.Dispose();
            base.Dispose(disposing);
        }


        /// <summary>
        /// Only recomputes the requested size; a session already open keeps its resolution until
        /// the next Connect.
        /// </summary>
        protected override void OnSizeChanged(EventArgs e)
        {
            if (AutoAdjust == true)
                _desktopSize = GetOptimalDesktopSize();
            
            base.OnSizeChanged (e);
        }


        private void SetDesktopSize(Size size)
        {
            try
            {
                if (_actualDesktopSize != size)
                {
                    _actualDesktopSize = size;
                    rdp.DesktopHeight = size.Height;
                    rdp.DesktopWidth = size.Width;
                }
            }
            catch (Exception) {}
        }


        /// <summary>
        /// Returns the largest of five fixed sizes that fits the client area; for example, 1300 by
        /// 700 fails the first three checks because its height is under 768 and gives 800 by 600.
        /// </summary>
        private Size GetOptimalDesktopSize()
        {
            if (this.ClientSize.Width >= 1280 &&
                this.ClientSize.Height >= 1024)
                return new Size(1280, 1024);

            if (this.ClientSize.Width >= 1280 &&
                this.ClientSize.Height >= 768)
                return new Size(1280, 768);

            if (this.ClientSize.Width >= 1024 &&
                this.ClientSize.Height >= 768)
                return new Size(1024,768);

            if (this.ClientSize.Width >= 800 &&
                this.ClientSize.Height >= 600)
                return new Size(800,600);

            return new Size(640,480);
        }

        /// <summary>
        /// Gets and sets the resolution of the embedded remote desktop window
        /// </summary>
        public Size DesktopSize
        {
            get
            {
                return _desktopSize;
            }
            // A value set here is replaced on the next resize while AutoAdjust is true.
            set
            {
                _desktopSize = value;
            }
        }

        public override bool AutoAdjust
        {
            get
            {
                return _autoAdjust;
            }
            // Turning this on does not recompute the size until the next resize.
            set
            {
                _autoAdjust = value;
            }
        }

        #region Component Designer generated code

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(RemoteDesktopControl));
            this.rdp = new AxMSTSCLib.AxMsTscAxNotSafeForScripting();
            ((System.ComponentModel.ISupportInitialize)(this.rdp)).BeginInit();
            this.SuspendLayout();
            // 
            // rdp
            // 
            this.rdp.Dock = System.Windows.Forms.DockStyle.Fill;
            this.rdp.Enabled = true;
            this.rdp.Location = new System.Drawing.Point(0, 0);
            this.rdp.Name = "axMsTscAxNotSafeForScripting1";
            this.rdp.OcxState = ((System.Windows.Forms.AxHost.State)(resources.GetObject("axMsTscAxNotSafeForScripting1.OcxState")));
            this.rdp.Size = new System.Drawing.Size(625, 433);
            this.rdp.TabIndex = 0;
            // 
            // RemoteDesktopControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.rdp);
            this.Name = "RemoteDesktopControl";
            this.Size = new System.Drawing.Size(625, 433);
            ((System.ComponentModel.ISupportInitialize)(this.rdp)).EndInit();
            this.ResumeLayout(false);

        }
        #endregion

    }
}
