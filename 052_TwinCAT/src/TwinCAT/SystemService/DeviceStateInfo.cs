using TwinCAT.Ads;

namespace TwinCAT.SystemService
{
    /// <summary>
    /// The state of a device (AMS address) changed from <see cref="OldState"/> to <see cref="NewState"/>.
    /// </summary>
    public class DeviceStateInfo
    {
        public DeviceStateInfo(AmsAddress address, StateInfo newState, StateInfo oldState)
        {
            Address = address;
            NewState = newState;
            OldState = oldState;
        }

        public AmsAddress Address { get; }

        public StateInfo NewState { get; }

        public StateInfo OldState { get; }
    }
}
