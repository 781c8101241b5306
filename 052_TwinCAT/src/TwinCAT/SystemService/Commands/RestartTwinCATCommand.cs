namespace TwinCAT.SystemService.Commands
{
    using TwinCAT.Ads;
    using TwinCAT.Core;
    using TwinCAT.Services;
    using System;

    /// <summary>
    /// Provides changed state result
    /// </summary>
    public struct ChangedStateResult
    {
        /// <summary>
        /// The original state
        /// </summary>
        public readonly AdsState OriginalState;
        /// <summary>
        /// The reached state
        /// </summary>
        public readonly AdsState ReachedState;

        /// <summary>
        /// Initializes a new instance of the <see cref="ChangedStateResult" /> struct.
        /// </summary>
        /// <param name="original">The original.</param>
        /// <param name="reached">The reached.</param>
        public ChangedStateResult(AdsState original, AdsState reached)
        {
            // Holds both the original state and the reached state, so callers can compare what a
            // state change actually achieved.
            this.OriginalState = original;
            this.ReachedState = reached;
        }
    }


    /// <summary>
    /// Class RouteStateInfo.
    /// </summary>
    public class RouteStateInfo
    {
        private IRoute _routeTarget;
        private AdsState _state;
        private TimeSpan _latency;
        private bool _succeeded;
        private Exception _ex;
        private AmsAddress _address;

        /// <summary>
        /// Gets the Targets.
        /// </summary>
        /// <value>The target.</value>
        public IRoute Target
        {
            get { return _routeTarget; }
        }

        /// <summary>
        /// State.
        /// </summary>
        /// <value>The state.</value>
        public AdsState State
        {
            get { return _state; }
        }

        /// <summary>
        /// Gets the latency.
        /// </summary>
        /// <value>The latency.</value>
        public TimeSpan Latency
        {
            get { return _latency; }
        }

        /// <summary>
        /// Gets a value indicating whether a valid state was reached.
        /// </summary>
        /// <value><c>true</c> if succeeded; otherwise, <c>false</c>.</value>
        public bool Succeeded
        {
            get { return _succeeded; }
        }

        /// <summary>
        /// Exception.
        /// </summary>
        /// <value>The ex.</value>
        public Exception Exception
        {
            get { return _ex; }
        }

        /// <summary>
        /// AmsNetId.
        /// </summary>
        /// <value>The address.</value>
        public AmsAddress Address
        {
            get { return _address; }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="RouteStateInfo" /> class.
        /// </summary>
        /// <param name="route">The route.</param>
        /// <param name="address">The address.</param>
        /// <param name="reachedState">State of the reached.</param>
        /// <param name="waitTime">The wait time.</param>
        /// <param name="ex">The ex.</param>
        public RouteStateInfo(IRoute route, AmsAddress address, AdsState reachedState, TimeSpan waitTime, Exception ex)
        {
            // Route and address are mandatory; the state, latency and exception may carry empty or
            // default values.
            if (route == null)
            {
                throw new ArgumentNullException(nameof(route));
            }
            if (address == null)
            {
                throw new ArgumentNullException(nameof(address));
            }

            _routeTarget = route;
            _address = address;
            _state = reachedState;
            _latency = waitTime;
            // Success means only that a valid state was reached, not that it is the requested one;
            // an exception can still be present alongside it.
            _succeeded = reachedState != AdsState.Invalid;
            _ex = ex;
        }
    }
}
