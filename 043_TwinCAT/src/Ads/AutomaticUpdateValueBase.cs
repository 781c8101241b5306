using System;
using TwinCAT.Core;
using TwinCAT.Utilities;
using TwinCAT.Utilities.Ads;
using TwinCAT.Services;

namespace TwinCAT.Ads
{
	/// <summary>
	/// Represents an automatic update for one AMS address.
	/// </summary>
	public abstract class AutomaticUpdateValueBase : IDisposable
    {
        #region fields

        /// <summary>
        /// Object is already disposed.
        /// </summary>
        protected bool disposed;
        
        /// <summary>
        /// AmsAddress.
        /// </summary>
        protected AmsAddress amsAddress;
        
        /// <summary>
        /// True if the object is started.
        /// </summary>
        protected bool started = false;

        /// <summary>
        /// True if the object is started and the session is actively communicating with the target.
        /// </summary>
        protected bool active = false;

        /// <summary>
        /// Counter which counts the current number of suspends for this sessions.
        /// </summary>
        /// <remarks>
        /// With the supsend count an automatic update value can be resumed the number of
        /// calls to Suspend(). So using Resume could not have any effect.
        /// </remarks>
        private int suspendCount;

        /// <summary>
        /// Stored connection.
        /// </summary>
        /// <remarks>
        /// Can be null after stop, so use with care.
        /// </remarks>
        protected AdsConnection connection;

        #endregion

        #region ctor/dtor

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="address">AmsAddress.</param>
        protected AutomaticUpdateValueBase(AmsAddress address)
        {
			this.amsAddress = address;
        }

        ~AutomaticUpdateValueBase()
        {
            // From the finalizer only the flag is set; Stop is not called because the connection
            // may already be collected.
            this.Dispose(false);
        }

        /// <summary>
        /// Release all resources associated with the current instance of the class.
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
            // Stop has already released the session, so the finalizer is no longer needed.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Releases the resources associated with the current object instance.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!this.disposed)
            {
                if (disposing)
                {
                    // Stops before marking disposed so the stop events are still raised to
                    // listeners.
                    this.Stop();
                }
                this.disposed = true;
            }
        }
        #endregion

        #region Properties

        /// <summary>
        /// AmsAddress.
        /// </summary>
        public AmsAddress Address
        {
            get { return this.amsAddress; }
        }

        /// <summary>
        /// PLC Address.
        /// </summary>
        public AmsNetId NetId
        {
            get{return this.amsAddress.NetId;}
        }

        /// <summary>
        /// PLC Port.
        /// </summary>
        public AmsPort Port
        {
            get{
			// The stored port is cast without checking that it is a defined AmsPort value.
			return (AmsPort)this.amsAddress.Port;
			}
        }

        /// <summary>
        /// True if the object is started.
        /// </summary>
        public bool IsStarted
        {
            get { return this.started; }
        }

		/// <summary>
		/// True if the object is started and the session is actively communicating to the target.
		/// </summary>
		public bool IsActive
        {
            get { return this.active; }
        }

        #endregion

        #region public Start/Stop methods
        /// <summary>
        /// Start update.
        /// </summary>
        public virtual void Start()
        {
            // Local copy taken inside the lock so the Connected notification can be raised after
            // the lock is released.
            bool active = false;

            lock (this)
            {
                if (this.started)
                {
                    // Start must be paired with Stop; a second Start without Stop throws.
                    throw new ErrorException("Already started");
                }

                // The session is created with this instance as owner, and Stop removes every
                // session owned by it.
                if (!this.Sessions.Contains(this.amsAddress))
                {
                    this.Sessions.CreateSession(this.amsAddress, this);
                }

                AdsSession session = this.Sessions[this.amsAddress];
                // Throws SessionNotConnectedException if the session is not connected; started
                // then stays false and the handler is not attached.
                this.connection = session.GetConnectionOrThrow();

                // Subscribed before started is set, so a state change can arrive while Start is
                // still running.
                this.connection.ConnectionStateChanged += this.Client_ConnectionStatusChanged;

                active = this.connection.IsActive;
                if (!active)
                {
                    this.active = false;
                }

                this.started = true;
            }

            if (active)
            {
                // An already active connection sends no Connected event, so one is raised here to
                // set active and call OnActivityChanged.
                this.OnConnectionStatusChanged(new SessionConnectionStateChangedEventArgs(
                    ConnectionStateChangedReason.Connected,
                    ConnectionState.Bad, 
                    ConnectionState.Good, 
                    this.connection.Session,
                    this.connection,
                    null));
            }

            // Runs after the activity notice, so derived timers start only once active reflects
            // the connection.
            this.OnUpdateStarted();
        }

        /// <summary>
        /// Event handler for when an automatic information in the derived class
        /// becomes active.
        /// </summary>
        /// <param name="args">Not used.</param>
        /// <remarks>
        /// This method is called after the the Started method was called
        /// on base class, and the session state changed to running.
        /// The reason why we cannot simply call it OnStarted() is because
        /// the session connection state can change while automatic information
        /// exchange is started.
        /// </remarks>
        protected virtual void OnActivityChanged(ConnectionStateChangedEventArgs args)
        {
        }

        /// <summary>
        /// True if the object is suspended.
        /// </summary>
        public bool IsSuspended
        {
            get 
            {
                lock (this)
                {
                    // Suspend and Resume nest: three Suspend calls need three Resume calls before
                    // this turns false.
                    return this.suspendCount > 0;
                }
            }
        }

        /// <summary>
        /// Suspends the item.
        /// </summary>
        public void Suspend()
        {
            lock (this)
            {
                this.suspendCount++;
            }
        }

        /// <summary>
        /// Resumes the item.
        /// </summary>
        public void Resume()
        {
            lock (this)
            {
                // Extra Resume calls are ignored, so the count never goes below zero.
                if (this.suspendCount > 0)
                {
                    this.suspendCount--;
                }
            }
        }

        /// <summary>
        /// Stop update.
        /// </summary>
        public virtual void Stop()
        {            
            bool active = false;
            bool internalStopped = false;
            AdsConnection stoppedConnection = null;

            lock (this)
            {
                if (this.started)
                {
                    this.started = false;
                    active = this.active;
                    this.active = false;
                    internalStopped = true;

                    // Detached under the lock so no state change is handled after started is
                    // false.
                    this.connection.ConnectionStateChanged -= this.Client_ConnectionStatusChanged;
					if (this.Sessions != null)
					{
						// Releases every session this instance created or owns in Start.
						this.Sessions.RemoveOwned(this);
					}

                    stoppedConnection = this.connection;
                    // connection is null from here on; the client information properties then
                    // return their fallback values.
                    this.connection = null; 
                }
            }

            if (active)
            {
                // Uses the saved connection because the field is already null; sends Disconnected
                // only if the instance was active.
                OnConnectionStatusChanged(new SessionConnectionStateChangedEventArgs(
                    ConnectionStateChangedReason.Disconnected,
					ConnectionState.Good, 
                    ConnectionState.Bad, 
                    stoppedConnection.Session,
                    stoppedConnection, 
                    null));
            }

            if (internalStopped)
            {
                // Only the call that actually stopped raises UpdateStopped, so repeated Stop calls
                // raise it once.
                this.OnUpdateStopped();
            }
        }
        #endregion

        #region event update handling

        /// <summary>
		/// Event handler for when an update was started.
        /// </summary>
        /// <remarks>
        /// This function may be executed in a different thread.
        /// </remarks>
        protected virtual void OnUpdateStarted()
        {
            if (this.UpdateStarted != null)
            {
                this.UpdateStarted(this, new EventArgs());
            }
        }

        /// <summary>
		/// Event handler for when an update was stopped.
        /// </summary>
        /// <remarks>
        /// This function may be executed in a different thread.
        /// </remarks>
        protected virtual void OnUpdateStopped()
        {
            if (this.UpdateStopped != null)
            {
                this.UpdateStopped(this, new EventArgs());
            }
        }

        /// <summary>
        /// Returns true if the derive class can actively consume and exchange
        /// communication.
        /// </summary>
        /// <returns>Returns true if the derive class can actively consume and 
        /// exchange communication.</returns>
        protected bool ShouldCommunicate()
        {
			// False after Stop or before Start, and whenever the communication handler holds back
			// access to this connection.
			return this.started && (this.connection != null) && (CommunicateHandler.ShouldCommunicate(this.connection));
        }

        /// <summary>
        /// Event handler for connection status changes in the Ams Client.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">A <see cref="ConnectionStateChangedEventArgs"/> that contains the event data.</param>
		private void Client_ConnectionStatusChanged(object sender, ConnectionStateChangedEventArgs e)
        {
            // Events can still arrive from the shared connection after Dispose; they are dropped
            // here.
            if (disposed)
            {
                return;
            }

            this.OnConnectionStatusChanged(e);
        }

        /// <summary>
        /// Event handler for when a connection status changes.
        /// </summary>
        /// <param name="e">A <see cref="ConnectionStateChangedEventArgs"/> that contains the event data.</param>
        protected virtual void OnConnectionStatusChanged(ConnectionStateChangedEventArgs e)
        {
			if (e == null)
            {
                throw new ArgumentNullException("e");
            }

            bool oldActive = this.active;

			// Connected and ConnectionEstablished both count as active; any other reason keeps the
			// previous value.
			if ((e.Reason == ConnectionStateChangedReason.Connected) ||
				(e.Reason == ConnectionStateChangedReason.ConnectionEstablished))
            {
                this.active = true;
            }
			else if ((e.Reason == ConnectionStateChangedReason.Disconnected) ||
				(e.Reason == ConnectionStateChangedReason.ConnectionLost))
            {
                this.active = false;
            }

            // OnActivityChanged is raised only on a real switch, while ConnectionStatusChanged
            // below is raised for every event.
            if (this.active != oldActive)
            {
                this.OnActivityChanged(e);
            }

            if (!disposed)
            {
                if (this.ConnectionStatusChanged != null)
                {
                    this.ConnectionStatusChanged(this, e);
                }
            }
        }
		#endregion

		#region Services
		/// <summary>
		/// Returns the communication service.
		/// </summary>
		protected TwinCAT.Services.CommunicationService Communication
		{
			// Throws if the communication service plug-in is not loaded.
			get { return TwinCAT.PlugInFramework.SingletonPlugIn<TwinCAT.Services.CommunicationService>.GetInstanceOrThrow(); }
		}

		/// <summary>
		/// Returns the AdsSessions.
		/// </summary>
		protected AdsSessions Sessions
		{
			get { return this.Communication.EnsureSessions(); }
		}

		#endregion

		#region Events
        /// <summary>
        /// Event for when a connection state changes.
        /// </summary>
        public event EventHandler<ConnectionStateChangedEventArgs> ConnectionStatusChanged;

        /// <summary>
        /// Event handler for when an update has started.
        /// </summary>
        public event EventHandler UpdateStarted;
        
        /// <summary>
        /// Event handler for when an update has stopped.
        /// </summary>
        public event EventHandler UpdateStopped;
        #endregion

		#region Client Information

		/// <summary>
		/// Gets the elapsed time since the last successfully communication to a target device.
		/// </summary>
		public TimeSpan TimeToLastSucceed
		{
			get 
			{
                if (this.connection != null)
                {
                    return ((IConnectionStateObserver)this.connection.AdsStateObserver).TimeToLastSucceed;
                }
                else
                {
                    // MaxValue marks that there is no connection, so no success time is known.
                    return TimeSpan.MaxValue;
                }
			}
		}

		/// <summary>
		/// Number of communications and time measurement with target system since watchdog has been reset.
		/// </summary>
		public int CycleCount
		{
			get 
			{
                if (this.connection != null)
                {
					return ((AdsSession)this.connection.Session).Statistics.TotalCycles;
                }
                else
                {
                    // -1 means not started, as opposed to zero cycles on a live connection.
                    return -1;
                }
			}
		}

        /// <summary>
		/// Failed communications and time measurements with target system since watchdog has been reset.
        /// </summary>
        public int ErrorCount
        {
            get
            {
                if (this.connection != null)
                {
					return ((AdsSession)this.connection.Session).Statistics.CommunicationErrorsSinceLastSucceeded;
                }
                else
                {
                    return -1;
                }
			}
        }

		/// <summary>
		/// Gets the time span to wait until the next access to the target device.
		/// </summary>
		public TimeSpan WaitSpanToNextAccess
		{
			get {
                if (this.connection != null)
                {
					// MaxValue when stopped, so callers waiting on this never access a stopped
					// target.
					return CommunicateHandler.GetWaitSpanToNextAccess((AdsSession)this.connection.Session);
                }
                else
                {
                    return TimeSpan.MaxValue;
                }
			}
		}
		#endregion
	}
}
