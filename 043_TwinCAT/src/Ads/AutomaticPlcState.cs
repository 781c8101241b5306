using System;
using System.Threading;
using System.Timers;
using TwinCAT.Ads.Internal;

namespace TwinCAT.Ads
{
    /// <summary>
    /// Automatically check Plc State.
    /// </summary>
	public class AutomaticPlcState : AutomaticTimerUpdateValue
    {
        #region Fields
        /// <summary>
        /// AdsState.
        /// </summary>
        AdsState _value;
        #endregion

        #region ctor/dtor

        /// <summary>
        /// Initializes a new instance of the <see cref="AutomaticPlcState"/> class.
        /// </summary>
        /// <param name="info">PLC Info.</param>
		public AutomaticPlcState(PlcInfo info) : base(info.ToAddress(), 500)
        {
        }

        #endregion

        #region public Start/Stop methods

		/// <summary>
		/// Start State update.
		/// </summary>
		public override void Start()
		{
			base.Start();

			// register client for events
			connection.AdsStateChanged += this.client_AdsStateChanged;

			// retrieve initial state
			StateInfo info;
			// The read error from a rejected connection is suppressed for this call; info then
			// stays at its default state.
			using (new PreventConnectionRejectedError(connection))
			{
				// The result of TryReadState is ignored, so a failed read sets the state from a
				// default StateInfo.
				connection.TryReadState(this.Timeout, out info);
			}
			
			// update internal state
			_value = info.AdsState;
		}

		/// <summary>
		/// Stop State update.
		/// </summary>
		public override void Stop()
		{
			// Only a started instance is detached, so a second Stop or a Stop from Dispose is
			// harmless.
			if (this.started)
			{

				// unregister client from events
				connection.AdsStateChanged -= this.client_AdsStateChanged;

				base.Stop();
			}
		}

        #endregion

		/// <summary>
		/// Current PLC State.
		/// </summary>
		public AdsState CurrentState
		{
			get
			{
				lock (this)
				{
					return this._value;
				}
			}
		}

		#region event update handling

        /// <summary>
        /// We need to keep track on connection status changes even if not started
        /// </summary>
        /// <param name="e"></param>
        protected override void OnConnectionStatusChanged(ConnectionStateChangedEventArgs e)
        {
             base.OnConnectionStatusChanged(e);
        }

        protected override void OnActivityChanged(ConnectionStateChangedEventArgs args)
        {
            base.OnActivityChanged(args);
        }

        #endregion

        #region Events
        /// <summary>
		/// Occurs after the state has changed.
        /// </summary>
        public event EventHandler<AdsStateChangedEventArgs> AdsStateChanged;
        
        /// <summary>
        /// Handle state change.
        /// </summary>
        /// <param name="args">Event Arguments</param>
        private void OnAdsStateChanged(AdsStateChangedEventArgs args)
        {
            // Written without the lock that CurrentState takes, so readers may briefly see the
            // older value.
            this._value = args.State.AdsState;

            if (this.AdsStateChanged != null)
            {
                this.AdsStateChanged(this, args);
            }
        }
        #endregion

        #region AdsState Events

        private void client_AdsStateChanged(object sender, AdsStateChangedEventArgs args)
        {
            OnAdsStateChanged(args);
        }
        #endregion

		/// <summary>
		/// Handle timer and read current value
		/// </summary>
		protected override void OnTick()
		{
			// Ticks can still arrive after Dispose because the timer is stopped asynchronously.
			if (this.disposed)
			{
				return;
			}

			// read ams state
			StateInfo info;
			using (new PreventConnectionRejectedError(connection))
			{
				// Polls each tick even though change events also arrive, so a missed event is
				// covered within one cycle.
				connection.TryReadState(this.Timeout, out info);
			}
		
			// update internal state
			_value = info.AdsState;

			base.OnTick();
		}
		}
}
