using TwinCAT.Ads;

namespace EtherCAT
{
    /// <summary>
    /// An EtherCAT master device. Nothing in this library creates one: its session and frame counter
    /// reads stay with the implementation that does.
    /// </summary>
    public abstract class EcMaster : EcBase
    {
        /// <summary>Gets the ADS session to the master device.</summary>
        public abstract AdsSession GetSession();

        /// <summary>Reads the master's frame counters.</summary>
        public abstract EcFrameInfo GetMasterFrameCounters(int timeout);
    }
}
