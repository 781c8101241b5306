/*
 * Turns periodic reads of an EtherCAT master's frame counters into a stream of rate statistics.
 * PollFrameStatistics samples the counters on a timer and pairs each sample with the one before
 * it. FramesPerSecond turns each pair's counter and time differences into rates. Each result is
 * wrapped in an EcFrameStatistics, which also carries the newer sample's raw counters through its
 * EcFrameInfo base.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using TwinCAT.Ads;

namespace EtherCAT
{
    public static class EcFrameStats
    {
        /// <summary>
        /// The session connection is ensured once, when this method is called, not on each
        /// subscription. Each subscriber then gets its own timer, which fires at once and then
        /// every period, and each counter read uses the timeout as whole milliseconds.
        /// </summary>
        public static IObservable<EcFrameStatistics> PollFrameStatistics(this EcMaster master, TimeSpan period, TimeSpan timeout)
        {
            master.GetSession().EnsureConnection();

            // Buffer(2, 1) emits overlapping pairs (s0,s1), (s1,s2) and so on, so nothing comes
            // out before the second sample, and each later sample yields one result.
            return Observable.Timer(DateTimeOffset.UtcNow, period, Scheduler.Default)
                .Select(i => master.GetMasterFrameCounters((int)timeout.TotalMilliseconds))
                .Buffer(2, 1)
                .Select(b =>
                {
                    var result = FramesPerSecond(b);

                    // b.Last() is the newer sample of the pair, so the statistics carry the latest
                    // raw counters next to the rates.
                    return new EcFrameStatistics(result.framesPerSecond, result.framesLostPerSecond, result.queueredFramesPerSecond, result.queuedLostFramesPerSecond, b.Last());
                });
        }

        static (long framesPerSecond, long framesLostPerSecond, long queueredFramesPerSecond, long queuedLostFramesPerSecond) FramesPerSecond(IList<EcFrameInfo> frames)
        {
            var first = frames[0];
            var last = frames[frames.Count - 1];

            var framesCount = last.CyclicFramesCount - first.CyclicFramesCount;
            var framesLostCount = last.CyclicFramesLostCount - first.CyclicFramesLostCount;

            var queuedFramesCount = last.QueuedFramesCount - first.QueuedFramesCount;
            var queuedFramesLostCount = last.QueuedFramesLostCount - first.QueuedFramesLostCount;

            // Each rate is 10000 times the counter delta divided by the difference of both
            // SystemTime values after integer division by 1000. For example, 1000 frames with
            // SystemTime 0 and 100000 give 10000 * 1000 / 100 = 100000. The divisor must be
            // non-zero, so the two samples must differ in SystemTime / 1000.
            var framesPerSecond = 10000L * framesCount / ((last.SystemTime / 1000) - (first.SystemTime / 1000));
            var framesLostPerSecond = 10000L * framesLostCount / ((last.SystemTime / 1000) - (first.SystemTime / 1000));

            var queuedFramesPerSecond = 10000L * queuedFramesCount / ((last.SystemTime / 1000) - (first.SystemTime / 1000));
            var queuedFramesLostPerSecond = 10000L * queuedFramesLostCount / ((last.SystemTime / 1000) - (first.SystemTime / 1000));

            return (framesPerSecond, framesLostPerSecond, queuedFramesPerSecond, queuedFramesLostPerSecond);
        }
    }

    public class EcFrameStatistics : EcFrameInfo
    {
        public static EcFrameStatistics Empty { get { return _empty; } }
        /// <summary>
        /// Shared instance with all rates and counters at zero.
        /// </summary>
        static EcFrameStatistics _empty = new EcFrameStatistics(0, 0,  0, 0, EcFrameInfo.Empty );

        public readonly long FramesPerSecond;
        public readonly long QueuedFramesPerSecond;

        public readonly long FramesLostPerSecond;
        public readonly long QueuedLostFramesPerSecond;

        /// <summary>
        /// The caller passes the lost rates between the two frame rates, in the same order as these
        /// parameters.
        /// </summary>
        internal EcFrameStatistics(long framesPerSecond, long framesLostPerSecond, long queuedFramesPerSecond,
            long queuedLostPerSecond, EcFrameInfo info)
            : base(info.SystemTime, info.CyclicFramesCount, info.QueuedFramesCount, info.CyclicFramesLostCount,
                info.QueuedFramesLostCount)
        {
            FramesPerSecond = framesPerSecond;
            FramesLostPerSecond = framesLostPerSecond;


            QueuedFramesPerSecond = queuedFramesPerSecond;
            QueuedLostFramesPerSecond = queuedLostPerSecond;
        }

    }

    public class EcFrameInfo
    {
        public static EcFrameInfo Empty { get { return _empty; } }
        static EcFrameInfo _empty = new EcFrameInfo(0, 0,  0, 0, 0);

        public readonly uint SystemTime;

        public readonly uint CyclicFramesCount;
        public readonly uint QueuedFramesCount;

        public readonly uint CyclicFramesLostCount;
        public readonly uint QueuedFramesLostCount;


        internal EcFrameInfo(uint systemTime, uint cyclicFramesCount, uint queuedFramesCount, uint cyclicFramesMissedCount, uint queuedFramesMissedCount)
        {
            SystemTime = systemTime;
            CyclicFramesCount = cyclicFramesCount;
            QueuedFramesCount = queuedFramesCount;

            QueuedFramesLostCount = queuedFramesMissedCount;
            CyclicFramesLostCount = cyclicFramesMissedCount;
        }
    }
}
