// Stand-in for the maker's ADS library (not served): called members only, written from the callers.
using System;

namespace TwinCAT.Ads
{
    /// <summary>
    /// Result of a state change (write control) of a target: the requested command, the state read before, the
    /// state reached, how long it took and how often the state was polled.
    /// </summary>
    public class ResultWriteControl : ResultAds
    {
        private ResultWriteControl(AmsAddress address, AdsErrorCode errorCode, AdsStateCommand requested, AdsState stateBefore, AdsState reachedState, TimeSpan elapsed, int polls)
            : base(errorCode)
        {
            Address = address;
            Requested = requested;
            StateBefore = stateBefore;
            ReachedState = reachedState;
            Elapsed = elapsed;
            Polls = polls;
        }

        public AmsAddress Address { get; }

        public AdsStateCommand Requested { get; }

        public AdsState StateBefore { get; }

        public AdsState ReachedState { get; }

        public TimeSpan Elapsed { get; }

        public int Polls { get; }

        public static ResultWriteControl Create(AmsAddress address, bool succeeded, AdsErrorCode errorCode, AdsStateCommand requested, AdsState stateBefore, AdsState reachedState, TimeSpan elapsed, int polls)
            => new(address, succeeded ? AdsErrorCode.NoError : errorCode, requested, stateBefore, reachedState, elapsed, polls);

        public static ResultWriteControl CreateSucceeded(AmsAddress address, AdsStateCommand requested, AdsState stateBefore, AdsState reachedState, TimeSpan elapsed, int polls)
            => new(address, AdsErrorCode.NoError, requested, stateBefore, reachedState, elapsed, polls);

        public static ResultWriteControl CreateFailed(AmsAddress address, AdsErrorCode errorCode, AdsStateCommand requested)
            => new(address, errorCode, requested, AdsState.Invalid, AdsState.Invalid, TimeSpan.Zero, 0);
    }
}
