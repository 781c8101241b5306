using System;
using System.Timers;
using Timer = System.Timers.Timer;
using System.Globalization;
using TwinCAT.Ads.Internal;
using TwinCAT.Utilities;

namespace TwinCAT.Ads
{
	/// <summary>
	/// Represents automatic exchange value.
	/// </summary>
	public class AutomaticTimerUpdateValue : AutomaticUpdateValueBase
	{
		#region Fields
		/// <summary>
		/// Timer.
		/// </summary>
		private Timer _timer;

		/// <summary>
		/// Cycle time
		/// </summary>
		private int _cycleTime = -1;

		/// <summary>
		/// Timeout
		/// </summary>
		private int _timeout;
		#endregion

		#region ctor/dtor

		/// <summary>
		/// Create TimerUpdate with default timeout of 3 times the cycle time.
		/// </summary>
		/// <param name="cycleTime"></param>
		public AutomaticTimerUpdateValue(AmsAddress address, int cycleTime) : base(address)
		{
			_cycleTime = cycleTime;
			// Example: a 500 ms cycle gives a 1500 ms communication timeout.
			_timeout = 3 * cycleTime;
			UtilitiesModule.Trace.TraceInformation("AutomaticTimerUpdateValue constructed with cycleTime '{0}' (Timeout: {1})", cycleTime, _timeout);
		}

		/// <summary>
		/// Create TimerUpdate with cycleTime.
		/// </summary>
		/// <param name="cycleTime"></param>
		public AutomaticTimerUpdateValue(AmsAddress address, int cycleTime, int timeout)
			 : base(address)
		{
			_cycleTime = cycleTime;
			_timeout =  timeout;
			UtilitiesModule.Trace.TraceInformation("AutomaticTimerUpdateValue constructed with cycleTime '{0}' (Timeout: {1})", cycleTime, _timeout);
		}

		#endregion

		#region Properties

		/// <summary>
		/// The factual callback cycle time of the update timer.
		/// </summary>
		public int CycleTime
		{
			get { return this._cycleTime; }
		}

		/// <summary>
		/// The communication timeout.
		/// </summary>
		public int Timeout
		{
			get { return this._timeout; }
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
				if (this._timer == null)
				{
					// Created only once per start; OnUpdateStopped disposes it and sets it back to
					// null so the next Start makes a fresh one.
					this._timer = new Timer(this._cycleTime);
					this._timer.Start();
					// One-shot timer: each tick must restart it, so a slow tick never overlaps the
					// next one.
					this._timer.AutoReset = false;
					this._timer.Elapsed += new ElapsedEventHandler(this.timer_Callback);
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
				if (this._timer != null)
				{
					this._timer.Stop();
					this._timer.Elapsed -= new ElapsedEventHandler(this.timer_Callback);
					this._timer.Dispose();
					this._timer = null;
				}
			}
			base.OnUpdateStopped();
		}
		#endregion

		#region handle timer and events
		private void timer_Callback(object obj, ElapsedEventArgs args)
		{
			try
			{
				lock (this)
				{
					// Disposed, stopped or suspended instances skip the tick, but the finally
					// block still restarts the timer unless disposed, so polling resumes after
					// Resume.
					if (this.disposed)
					{
						return;
					}
					else if (!this.started)
					{
						return;
					}
					else if (this.IsSuspended)
					{
						return;
					}

					if (this._timer != null)
					{
						this._timer.Stop();
					}
				}

				// Called outside the lock so long reads in OnTick do not block Stop or Suspend.
				this.OnTick();
			}
			catch (Exception e)
			{
				// Exceptions from OnTick are only traced so one failed tick does not end the
				// polling.
				UtilitiesModule.Trace.TraceWarning(String.Format(CultureInfo.CurrentCulture, "{0}.OnTick()", this.GetType()), e);
			}
			finally
			{
				lock (this)
				{
					// start timer - to process timer event again
					if (this._timer != null && (!this.disposed))
					{
						this._timer.Start();
					}
				}
			}
		}

		/// <summary>
		/// Handle timer and read current value
		/// </summary>
		protected virtual void OnTick()
		{
			lock (this)
			{
				if (disposed)
				{
					return;
				}
				else
				{
					if (this._timer != null)
					{
						// Stopped again here since derived OnTick may also be reached by direct
						// calls, not only by the timer.
						this._timer.Stop();
					}
				}
			}
			try
			{
				if (this.Tick != null)
				{
					// Handler exceptions are swallowed so a faulty subscriber cannot stop the
					// timer.
					Tick(this, new EventArgs());
				}
			}
			catch (Exception)
			{
			}
			finally
			{
				// Read outside the lock; OnUpdateStopped may null the field between the check and
				// the call.
				if (this._timer != null)
				{
					this._timer.Start();
				}
			}
		}
		#endregion

		#region Events
		/// <summary>
		/// Tick.
		/// </summary>
		public event EventHandler Tick;
		#endregion
	}
}
