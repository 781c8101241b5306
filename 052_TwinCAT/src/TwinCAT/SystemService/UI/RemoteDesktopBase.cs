namespace TwinCAT.SystemService.UI
{
    using System;
    using System.Security;
    using System.Windows.Forms;

    using TwinCAT.SystemService;

    /// <summary>
    /// RemoteDesktop implements a visual component to connect to a remote desktop
    /// </summary>
    public abstract class RemoteDesktopBase : SystemServiceBaseControl
    {
        /// <summary>
        /// Derived controls read targetRoute when connecting; desktopConnected is set by
        /// OnConnected and cleared by OnDisconnected.
        /// </summary>
        protected RouteTarget targetRoute;
        protected bool desktopConnected = false;

        /// <summary>
        /// Connect with a clear text password
        /// </summary>
        /// <param name="userName">User name</param>
        /// <param name="clearTextPassword">Clear text password</param>
        public void Connect(string userName, string clearTextPassword)
        {
            // Copies the text into a SecureString so every overload ends in the abstract Connect;
            // clearTextPassword must not be null, or the loop throws.
            SecureString password = new SecureString();

            foreach (char c in clearTextPassword)
            {
                password.AppendChar(c);
            }
            Connect(userName, password);
        }

        /// <summary>
        /// Connect without a password
        /// </summary>
        /// <param name="targetSystem">Target system</param>
        public void Connect(RegisteredRoute targetSystem)
        {
            targetRoute = targetSystem;
            Connect("", string.Empty);
        }

        /// <summary>
        /// Connect with a password object
        /// </summary>
        /// <param name="userName">User name</param>
        /// <param name="password">Password</param>
        public abstract void Connect(string userName, SecureString password);

        /// <summary>
        /// Disconnect
        /// </summary>
        public abstract void Disconnect();

        /// <summary>
        /// Targeted route
        /// </summary>
        public RouteTarget TargetSystem
        {
            get { return targetRoute; }
            set { targetRoute = value; }
        }

        /// <summary>
        /// Signals if a connection to the remote desktop has been established
        /// </summary>
        public bool IsConnected
        {
            // Follows the Connected and Disconnected events, not the live state of the underlying
            // connection.
            get { return desktopConnected; }
        }

        /// <summary>
        /// Signals if the remote desktop is automatically sized
        /// </summary>
        public abstract bool AutoAdjust
        {
            get;
            set;
        }


        /// <summary>
        /// Logon error
        /// </summary>
        public event EventHandler LogonError;

        /// <summary>
        /// Raises a logon error event
        /// </summary>
        protected virtual void OnLogonError()
        {
            if (LogonError != null)
            {
                LogonError(this, new EventArgs());
            }
        }

        /// <summary>
        /// Logon complete
        /// </summary>
        public event EventHandler LoginComplete;

        /// <summary>
        /// Raises a login complete event
        /// </summary>
        protected virtual void OnLoginComplete()
        {
            if (LoginComplete != null)
            {
                LoginComplete(this, new EventArgs());
            }
        }

        /// <summary>
        /// Disonnected
        /// </summary>
        public event EventHandler Disconnected;

        /// <summary>
        /// Raises a disconnected event
        /// </summary>
        protected virtual void OnDisconnected()
        {
            // Raised at most once per session: the flag is cleared before notifying, so repeated
            // disconnect callbacks are ignored until OnConnected sets it again.
            if (desktopConnected)
            {
                desktopConnected = false;
                if (Disconnected != null)
                {
                    Disconnected(this, new EventArgs());
                }
            }
        }

        /// <summary>
        /// Connecting event
        /// </summary>
        public event EventHandler Connecting;

        /// <summary>
        /// Raises a connecting event
        /// </summary>
        protected virtual void OnConnecting()
        {
            if (Connecting != null)
            {
                Connecting(this, new EventArgs());
            }
        }


        /// <summary>
        /// Connected event
        /// </summary>
        public event EventHandler Connected;

        /// <summary>
        /// Raises a connection established event
        /// </summary>
        protected virtual void OnConnected()
        {
            // The flag is set before the handlers run, so IsConnected already reads true inside a
            // Connected handler.
            desktopConnected = true;
            if (Connected != null)
            {
                Connected(this, new EventArgs());
            }
        }

    }
}
