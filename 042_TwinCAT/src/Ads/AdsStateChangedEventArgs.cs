using System;

namespace TwinCAT.Ads
{
    /// <summary>
    /// The ADS state of a device has changed.
    /// </summary>
    public class AdsStateChangedEventArgs : EventArgs
    {
        public AdsStateChangedEventArgs(StateInfo state)
        {
            State = state;
        }

        public StateInfo State { get; }
    }
}
