using System;
using System.Timers;
using Timer = System.Timers.Timer;

namespace TwinCAT.Ads
{
    /// <summary>
    /// Represents automatic exchange value.
    /// </summary>
    public abstract class AutomaticExternalTimerUpdateValue : AutomaticUpdateValueBase
    {
        #region Fields
        /// <summary>
        /// Timer.
        /// </summary>
        private Timer _timer;
        #endregion

        #region ctor/dtor
        /// <summary>
        /// Initializes a new instance of the <see cref="AutomaticExternalTimerUpdateValue"/> class.
        /// </summary>
        /// <param name="address">Address</param>
        /// <param name="timer">Timer</param>
        protected AutomaticExternalTimerUpdateValue(AmsAddress address, Timer timer)
            : base(address)
        {
            // The timer is owned by the caller; this class never creates, starts or disposes it.
            this._timer = timer;
        }
        #endregion

        #region Properties

        /// <summary>
        /// Get the factual cycle time of this selector.
        /// </summary>
        public int CycleTime
        {
            get { return (int)this._timer.Interval; }
        }
        #endregion

        #region public Start/Stop methods
        /// <summary>
        /// Start update.
        /// </summary>
        public override void Start()
        {
            // The caller must enable the shared timer before Start, otherwise an ErrorException is
            // thrown and nothing starts.
            if (!_timer.Enabled)
            {
                throw new global::TwinCAT.Core.ErrorException("Timer not enabled");
            }
            base.Start();
        }
        #endregion

        #region event update handling
        /// <summary>
        /// Inheritors should not overwrite OnUpdateStarted. This method is followed by OnUpdateStarted.
        /// </summary>
        protected override void OnUpdateStarted()
        {
            lock (this)
            {
                if (_timer != null)
                {
                    // A new delegate to the same method is equal, so the matching removal in
                    // OnUpdateStopped detaches it.
                    _timer.Elapsed += new ElapsedEventHandler(timer_Callback);
                }
            }
            base.OnUpdateStarted();
        }

        /// <summary>
        /// Inheritors should not overwrite OnUpdateStopped. This method is preceded by OnUpdateStopped.
        /// </summary>
        protected override void OnUpdateStopped()
        {
            lock (this)
            {
                if (_timer != null)
                {
                    _timer.Elapsed -= new ElapsedEventHandler(timer_Callback);
                }
            }
            base.OnUpdateStopped();
        }
        #endregion

        #region handle timer and events
        private void timer_Callback(object obj, ElapsedEventArgs args)
        {
            this.OnTick();
            lock (this)
            {
                if (_timer != null)
                {
                    // Restarts the timer after every tick, which matters when the caller set
                    // AutoReset to false.
                    _timer.Start();
                }
            }
        }

        /// <summary>
        /// Handle timer and start consumtion of read values.
        /// </summary>
        protected virtual void OnTick()
        {
            if (this.Tick != null)
            {
                this.Tick(this, new EventArgs());
            }
        }
        #endregion

        #region Events
        /// <summary>
        /// Tick.
        /// </summary>
        public EventHandler Tick;
        #endregion
    }
}
