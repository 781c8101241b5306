using System;
using System.Collections.Generic;
using System.Linq;

namespace TwinCAT.Analytics.StorageProvider.RuleEngine.Helper
{
    public static class RuleEngineConstants
    {        
        /// <summary>
        /// Example: 5 ms times 1,000,000 gives 5,000,000 ns.
        /// </summary>
        public const long MilliSecondsToDcBaseFactor = 1000 * 1000;// 1ms in DC base (1ns).
        /// <summary>
        /// One TC-base tick of 100 ns equals 100 DC-base ns.
        /// </summary>
        public const long TCBaseToDcBaseFactor = 100;
        public const bool ContinueOnError = false;
        /// <summary>
        /// Example: a pipeline GUID and rule 7 give "&lt;guid&gt;:7"; GetInternalRuleID reads the 7
        /// back.
        /// </summary>
        public static string ToRuleFullID(Guid pipeline, int ruleID)
        {
            return $"{pipeline.ToString()}:{ruleID.ToString()}";
        }

        /// <summary>
        /// Returns 0 when there is no colon; int.Parse throws if the text after the first colon is
        /// not an integer.
        /// </summary>
        public static int GetInternalRuleID(string fullRuleID)
        {
            int index = fullRuleID.IndexOf(':');
            if (index != -1)
                return int.Parse(fullRuleID.Substring(index + 1).Trim());

            return 0;
        }

        // Version of IoTServer supporting MqttInputSourceRemainDataContexts feature (timerange saving)
        public static readonly Version MqttInputSourceRemainDataContextsMinCoreVersion = new Version(3, 4, 25);

        public static class ModuleInputNames
        {
            public const string TimelineString = "Timeline";
            /// <summary>
            /// Mutable static with -1 as its starting value; it is shared by all rules.
            /// </summary>
            public static int Timeline = -1;
        }

        public static class ModuleOutputNames
        {
            public static int ConditionResult = -1;
        }

        public static class ModuleNames
        {
            public const string NodeEnabled = "NodeEnabled";
        }

        public static class ModuleParameterNames
        {
            public const string NumChannels = "NumChannels";
        }

        public static class ModuleTypeNames
        {
            public const string CTcAlyEdgeCounter_1Ch = "CTcAlyEdgeCounter_1Ch";
            public const string CTcAlyEdgeCounterOnOff_1Ch = "CTcAlyEdgeCounterOnOff_1Ch";
            public const string CTcAlyDownsampling_1Ch = "CTcAlyDownsampling_1Ch";
            public const string CTcAlyLogicOperationCounter = "CTcAlyLogicOperationCounter";
            public const string CTcAlyMinMaxAvg_1Ch = "CTcAlyMinMaxAvg_1Ch";
            public const string CTcAlyMinMaxAvgInterval_1Ch = "CTcAlyMinMaxAvgInterval_1Ch";
            public const string CTcAlyStandardDeviation = "CTcAlyStandardDeviation";
            public const string CTcAlyTimer_1Ch = "CTcAlyTimer_1Ch";
            public const string CTcAlyTimeClock_1Ch = "CTcAlyTimeClock_1Ch";
            public const string CTcAlyCalendar = "CTcAlyCalendar";
            public const string CTcAlyMathOperation = "CTcAlyMathOperation";
            public const string CTcAlyMathOperation_1Ch = "CTcAlyMathOperation_1Ch";
            public const string CTcAlyNumericalCompare_1Ch = "CTcAlyNumericalCompare_1Ch";
            public const string CTcAlyNumericalCompare_2Ch = "CTcAlyNumericalCompare_2Ch";
            public const string CTcAlyStringCompare_1Ch = "CTcAlyStringCompare_1Ch";
            public const string CTcAlyStringCompare_2Ch = "CTcAlyStringCompare_2Ch";
            public const string CTcAlyBatchNShift_1Ch = "CTcAlyBatchNShift_1Ch";
            public const string CTcAlyDetectValueChange_1Ch = "CTcAlyDetectValueChange_1Ch";
            public const string CTcAlyDetectStringChange_1Ch = "CTcAlyDetectStringChange_1Ch";
        }

        public static class NodeNames
        {
            public const string InputNode = "Root";
        }
    }

    /// <summary>
    /// Pure decision helper for MQTT live cycle time reconciliation.
    /// </summary>
    internal static class CycleTimeReconciler
    {
        /// <summary>
        /// Determines whether the measured cycle time should replace the configured cycle time.
        /// </summary>
        /// <param name="configuredCycleTimeTcBase">Configured cycle time, in TC-base ticks.</param>
        /// <param name="actualCycleTimeTcBase">Actual cycle time measured from incoming data, in TC-base ticks.</param>
        /// <param name="isEventBasedStream">True if the stream is event-based (cycle time equals 0).</param>
        /// <param name="correctedCycleTimeTcBase">The cycle time to use (equals configuredCycleTimeTcBase if no correction needed).</param>
        /// <returns>True if the cycle time was corrected.</returns>
        public static bool TryGetCorrectedCycleTime(ulong configuredCycleTimeTcBase, long actualCycleTimeTcBase, bool isEventBasedStream, out ulong correctedCycleTimeTcBase)
        {
            // The out value is the configured one on every path that returns false.
            correctedCycleTimeTcBase = configuredCycleTimeTcBase;
            // Event-based streams and non-positive measurements never override the configured
            // value.
            if (isEventBasedStream || actualCycleTimeTcBase <= 0)
                return false;
            // A configured value above long.MaxValue becomes negative after the cast, so it never
            // compares equal here.
            if (actualCycleTimeTcBase == (long)configuredCycleTimeTcBase)
                return false;

            correctedCycleTimeTcBase = (ulong)actualCycleTimeTcBase;
            return true;
        }

        /// <summary>
        /// Computes a power-of-2 aligned time capacity from a time difference
        /// between connection and signal timestamp.
        /// </summary>
        /// <param name="timeDifferenceMs">Time between connection and signal, in milliseconds.</param>
        /// <param name="cycleTimeMs">Cycle time of the signal source, in milliseconds.</param>
        /// <param name="maxFifoExp">Max FIFO size exponent.</param>
        /// <param name="timeCapacityMs">Computed time capacity in ms.</param>
        /// <returns>False if the required capacity exceeds the maximum.</returns>
        public static bool TryGetTimeCapacityMs(double timeDifferenceMs, double cycleTimeMs, uint maxFifoExp, out double timeCapacityMs)
        {
            // A negative or zero difference returns true with a capacity of 0.
            timeCapacityMs = Math.Max(timeDifferenceMs, 0);
            if (timeDifferenceMs <= 0)
                return true;

            // A cycle time of zero or less is treated as 1 ms.
            if (cycleTimeMs <= 0)
                cycleTimeMs = 1; // avoid division by zero, assume 1ms cycle time

            // Example: a 100 ms difference at a 10 ms cycle gives log2(11), rounded up to 4, so
            // the capacity is 10 times 16, or 160 ms. The +1 makes the capacity exceed the
            // difference itself.
            double pot = Math.Ceiling(Math.Log((timeDifferenceMs / cycleTimeMs) + 1, 2));
            if (pot > maxFifoExp)
                return false;

            // The result is always the cycle time multiplied by a power of two, and it is at least
            // timeDifferenceMs.
            timeCapacityMs = cycleTimeMs * Math.Pow(2, pot);
            return true;
        }

        /// <summary>
        /// Returns the configured logger cycle time, unless the smallest positive
        /// input-source cycle time is larger; then that one is used.
        /// </summary>
        /// <param name="configuredLoggerCycleTimeNs">Configured logger cycle time in ns.</param>
        /// <param name="inputSourceCycleTimesNs">ASP input-source cycle times in ns.</param>
        /// <returns>Effective logger cycle time in ns.</returns>
        public static long GetEffectiveCycleTimeNs(long configuredLoggerCycleTimeNs, IEnumerable<long> inputSourceCycleTimesNs)
        {
            // A null or empty list, or one with only non-positive values, gives 0, so the
            // configured value wins unless it is negative.
            long minSourceCycleTimeNs = inputSourceCycleTimesNs?.Where(cycleTimeNs => cycleTimeNs > 0).DefaultIfEmpty(0).Min() ?? 0;
            // Example: configured 1 ms and sources of 0, 4 ms and 2 ms give 2 ms, because the
            // smallest positive source is larger.
            return configuredLoggerCycleTimeNs >= minSourceCycleTimeNs
                ? configuredLoggerCycleTimeNs
                : minSourceCycleTimeNs;
        }
    }
}
