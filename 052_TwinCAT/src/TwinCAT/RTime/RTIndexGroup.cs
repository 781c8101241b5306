namespace TwinCAT.RTime
{
    /// <summary>
    /// The RealTime ADS Groups
    /// </summary>
    enum RTIndexGroup : uint
    {
        /// <summary>
        /// The system data group
        /// </summary>
        SysData = 1,
        /// <summary>
        /// The CPU status group
        /// </summary>
        CpuMsr = 2,
        /// <summary>
        /// The CPU misc group
        /// </summary>
        CpuMisc = 3,
        /// <summary>
        /// Values are ADS index groups sent to the realtime; they must match the target.
        /// </summary>
        TimerAdjust = 4,
        RTOSLogRaw = 5,
        RTOSLog = 6,
        Vmm = 7,
        Cqos = 8,
        CqosCpubm = 9,
        /// <summary>
        /// Values 10 to 15 are not used, and this entry keeps its raw name.
        /// </summary>
        RTADSGRP_CHECKGLOCKHOLDTIME = 16,
        CpuPci = 17

    }
}
