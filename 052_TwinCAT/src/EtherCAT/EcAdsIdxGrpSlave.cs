using System;

namespace EtherCAT
{
    /// <summary>
    /// ADS Index Group
    /// </summary>
    enum EcAdsIdxGrpSlave : int
    {
        /// <summary>
        /// Slave index group used for state machine access.
        /// </summary>
        Statemachine = 0x9,
    }
}
