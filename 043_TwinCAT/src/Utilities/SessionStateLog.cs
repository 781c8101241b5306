/*
 * Records the outcome history of a session: whether the last attempt succeeded, when it happened,
 * success and failure counts, and a caller-supplied state object. Each attempt is reported through
 * SetActive(true or false). Every field is read and written under one lock, so callers on other
 * threads see consistent values. Clone takes a partial snapshot.
 */
using System;
using System.Globalization;
using System.Diagnostics;

namespace TwinCAT.Utilities
{
    public class SessionStateLog<T> : ISessionStateLog<T>
       where T : class
    {

        /// <summary>
        /// MinValue means no success has been recorded yet, and Quality then returns a very large
        /// span.
        /// </summary>
        private DateTime _lastSucceeded = DateTime.MinValue;
        private DateTime _lastAccess = DateTime.MinValue;

        private bool _active = false;
        private T _state;
        private int _errorCount;
        private int _errorCountSinceLastAccess;
        private int _cycleCount;
        private object _synchronizer = new object();

        public SessionStateLog()
        {

        }

        /// <summary>
        /// Only the last success time, the cycle count and the state are copied; the active flag,
        /// access time and error counters start at false, MinValue and 0. Locking the source makes
        /// the copied fields come from the same moment.
        /// </summary>
        internal SessionStateLog(SessionStateLog<T> info)
        {
            lock (info._synchronizer)
            {
                this._lastSucceeded = info._lastSucceeded;
                this._cycleCount = info._cycleCount;
                // T is a reference type, so the clone shares the same state object rather than a
                // copy of it.
                this._state = info._state;
            }
        }

        public DateTime LastSucceededAccess
        {
            get
            {
                DateTime result;
                lock (_synchronizer)
                {
                    result = _lastSucceeded;
                }
                return result;
            }
        }


        public DateTime LastAccess
        {
            get
            {
                DateTime result;
                lock (_synchronizer)
                {
                    result = this._lastAccess;
                }
                return result;
            }
        }


        public T State
        {
            get
            {
                lock (_synchronizer)
                {
                    return this._state;
                }
            }
        }


        public void SetState(T state)
        {
            lock (_synchronizer)
            {
                this._state = state;
            }
        }


        public void SetActive(bool active)
        {
            lock (_synchronizer)
            {
                // On success the failure streak is cleared and the cycle count rises; for example,
                // two failures followed by one success give ErrorCount 2,
                // ErrorCountSinceLastAccess 0 and CycleCount 1.
                if (active)
                {
                    this._active = true;
                    this._lastSucceeded = DateTime.Now;
                    this._cycleCount++;
                    this._errorCountSinceLastAccess = 0;
                    // On success, LastAccess and LastSucceededAccess get the same timestamp.
                    this._lastAccess = this._lastSucceeded;
                }
                else
                {
                    this._active = false;
                    // The total error count is never reset, while the since-last counter only
                    // counts failures since the last success; _lastSucceeded is left unchanged.
                    this._errorCount++;
                    this._errorCountSinceLastAccess++;
                    this._lastAccess = DateTime.Now;
                }
            }
        }


        public int ErrorCount
        {
            get
            {
                lock (_synchronizer)
                {
                    return _errorCount;
                }
            }
        }


        public int ErrorCountSinceLastAccess
        {
            get
            {
                int result;
                lock (_synchronizer)
                {
                    result = this._errorCountSinceLastAccess;
                }
                return result;
            }
        }


        /// <summary>
        /// Gets a value indicating whether this instance is online.
        /// </summary>
        /// <value><c>true</c> if this instance is online; otherwise, <c>false</c>.</value>
        public bool IsOnline
        {
            get
            {
                bool active;
                lock (this._synchronizer)
                {
                    active = this._active;
                }
                return active;
            }
        }


        /// <summary>
        /// Gets the cycle count.
        /// </summary>
        /// <value>The cycle count.</value>
        public int CycleCount
        {
            get
            {
                lock (this._synchronizer)
                {
                    return this._cycleCount;
                }
            }
        }


        /// <summary>
        /// Gets the quality of this instance.
        /// </summary>
        /// <value>The quality.</value>
        public TimeSpan Quality
        {
            get
            {
                TimeSpan result;
                lock (this._synchronizer)
                {
                    // Quality is the age of the last success and keeps growing until the next one;
                    // for example, a success 3 seconds ago gives 00:00:03.
                    result = DateTime.Now - this._lastSucceeded;
                }
                return result;
            }
        }



        public SessionStateLog<T> Clone()
        {
            return new SessionStateLog<T>(this);
        }




        public override string ToString()
        {
            string msg;
            lock (this._synchronizer)
            {
                // The error count shown is the one since the last success, not the total,
                // formatted with the current culture.
                msg = string.Format(CultureInfo.CurrentCulture,
                    "Activity:{0},ErrorCount:{1},AdsState:{2}",
                    this._active, this._errorCountSinceLastAccess, this._state);
            }
            return msg;
        }

    }

}
