using System;

namespace TwinCAT.Ads
{
    /// <summary>
    /// The ADS state of a device has changed (with the old state and the exception that caused the change, if any).
    /// </summary>
    public class AdsStateChangedEventArgs2 : AdsStateChangedEventArgs
    {
        public AdsStateChangedEventArgs2(StateInfo newState, StateInfo oldState, Exception? exception) : base(newState)
        {
            OldState = oldState;
            Exception = exception;
        }

        public AdsStateChangedEventArgs2(IAdsSession? session, StateInfo newState, StateInfo oldState, Exception? exception) : this(newState, oldState, exception)
        {
            Session = session;
        }

        /// <summary>
        /// The session of the device, if the change was observed by one.
        /// </summary>
        public IAdsSession? Session { get; }

        public StateInfo NewState => State;

        public StateInfo OldState { get; }

        public Exception? Exception { get; }
    }
}
