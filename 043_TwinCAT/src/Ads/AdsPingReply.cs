/*
 * Result of one ADS ping that cannot be changed after it is built, and only the assembly builds
 * it. It holds the address, the outcome, the device state and the round-trip time, which AdsPing
 * sets to TimeSpan.MinValue whenever the ping did not succeed.
 */
using System;

namespace TwinCAT.Ads
{
    public class AdsPingReply
    {
        AdsPingStatus _status;
        AmsAddress _address;
        StateInfo deviceState;
        TimeSpan _roundtripTime = TimeSpan.MinValue;
        internal AdsPingReply(AmsAddress address, AdsPingStatus status,
                              StateInfo state,
                              TimeSpan roundtripTime)
        {
            _address = address;
            deviceState = state;
            _roundtripTime = roundtripTime;
            _status = status;
        }

        public AdsPingStatus Status { get { return _status; } }

        public AmsAddress Address { get { return _address; } }

        public StateInfo DeviceState { get { return deviceState; } }

        public TimeSpan RoundtripTime { get { return _roundtripTime; } }
    }
}
