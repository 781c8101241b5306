/*
 * Names uint index offsets for real-time system data, in non-decreasing order from 0 to 50.
 */
namespace TwinCAT.RTime
{
    internal enum RTSysDataIndexOffset : uint
    {
        CpuCounter = 0U,
        ClockDelay = 1U,
        ClockDelayUs = 2U,
        BlockingAddr = 3U,
        CpuCounter_100ns = 4U,
        LastRTimeLength = 5U,
        TimeUsAverage = 6U,
        CpuLimit = 7U,
        BaseTime = 8U,
        DelayLimit = 9U,
        ExtSynCounter = 10U,
        ClockDelayUsWithReset = 11U,
        SysTime2DCoffSet = 12U,
        CpuSettings = 13U,
        CpuLimit4Cpu = 14U,
        PerformanceData = 15U,
        /// <summary>
        /// RTPerfCnt and SetTimeToNTTime share 16, so turning 16 back into a name, as Enum.ToString
        /// does, may yield either one.
        /// </summary>
        RTPerfCnt = 16U,
        SetTimeToNTTime = 16U,
        AdjustTime = 17U,
        QuerySystemTimes = 18U,
        AdjustNTTime = 19U,
        /// <summary>
        /// Hex numbering resumes where decimal stopped: 0x14 is 20, right after AdjustNTTime at 19.
        /// </summary>
        LatencyTimes = 0x14U,
        MaxLatencyTimes = 0x15U,
        AffinityMask = 0x16U,
        CpuProperties = 0x17U,
        DelayLimit4CPU = 0x18U,
        TickStart = 0x21U,
        TickStop = 0x22U,
        TickChange = 0x23U,
        TickSettings = 0x24U,
        TickStart2 = 0x25U,
        PerformanceDataNoReset = 0x26U,
        SliceData = 0x30U,
        TickNow = 0x31U,
        TickMode = 50U
    }
}
