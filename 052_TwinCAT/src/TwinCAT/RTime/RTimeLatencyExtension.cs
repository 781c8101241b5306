/*
 * Reads real-time CPU settings, performance data and latency data from an ADS device in index
 * group 0x0001, and turns the raw little-endian replies into immutable data objects. Each session
 * extension gets the connection, issues a read or read-write at a chosen index offset, and passes
 * the reply span to a static marshaler. The marshaler parses fields in order and returns the
 * number of bytes it consumed. Performance reads need an RTimeCpuSettings from
 * ReadCpuSettingsAsync first, because its RealTimeCores count sets how many 24-byte records are
 * requested and parsed. The Poll methods wrap these reads in Rx timers that fire at once and then
 * once per period.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using TwinCAT.Ads;

namespace TwinCAT.RTime
{
    /// <summary>
    /// Core ids here are 1-based: RTimePerformanceDataMarshaler adds one to the raw id,
    /// ReadCpuLatencyAsync subtracts one before sending, and CPUIDs maps bit n to n + 1.
    /// </summary>
    public static class RTimeLatencyExtension
    {
        /// <summary>
        /// Poll all core's performance data
        /// </summary>
        public static IObservable<IList<RTimePerformanceData>> PollPerformanceData(
            this AdsSession session, TimeSpan period, TimeSpan timeout, bool resetMaxDelay, RTimeCpuSettings cpuSettings)
        {
            // EnsureConnection runs once here, when the observable is built, and not on each
            // subscription; each read calls it again inside ReadPerformanceDataAsync.
            session.EnsureConnection();
            // The timer starts at UtcNow, so it fires at once and then every period on the default
            // scheduler. Each tick's async lambda yields a Task, and the last Select unwraps it
            // with .Result, which blocks a pool thread until the read finishes. Any exception from
            // the read or from ThrowOnError reaches the subscriber wrapped in an
            // AggregateException and ends the sequence.
            return Observable.Timer(DateTimeOffset.UtcNow, period, Scheduler.Default)
                .Select(async _ =>
                {
                    var result = await session.ReadPerformanceDataAsync(resetMaxDelay, cpuSettings, CancellationToken.None);
                    // ThrowOnError runs before the flag is cleared. resetMaxDelay is the captured
                    // parameter, shared by every subscription to the returned observable, so after
                    // the first tick of any subscriber that gets past ThrowOnError, all later
                    // reads use the plain offset.
                    result.ThrowOnError();
                    // only reset the peak delay once
                    resetMaxDelay = false;
                    return result;
                })
                .Select(r => r.Result.Value);
        }

        /// <summary>
        /// Poll performance data for a single core
        /// </summary>
        public static IObservable<RTimePerformanceData> PollPerformanceData(
            this AdsSession session, int coreId, TimeSpan period, TimeSpan timeout, bool resetMaxDelay, RTimeCpuSettings cpuSettings)
        {
            session.EnsureConnection();
            return Observable.Timer(DateTimeOffset.UtcNow, period, Scheduler.Default)
                .Select(async _ =>
                {
                    // Each tick still reads every real-time core and then picks out coreId from
                    // the reply, so the request size depends on cpuSettings and not on how many
                    // cores are wanted.
                    var result = await session.ReadPerformanceDataAsync(coreId, resetMaxDelay, cpuSettings, CancellationToken.None);
                    result.ThrowOnError();
                    // only reset the peak delay once
                    resetMaxDelay = false;
                    return result;
                })
                .Select(r => r.Result.Value);
        }

        /// <summary>
        /// Poll performance data for multiple cores
        /// </summary>
        public static IObservable<IList<RTimePerformanceData>> PollPerformanceData(
            this AdsSession session, int[] coreIds, TimeSpan period, TimeSpan timeout, bool resetMaxDelay, RTimeCpuSettings cpuSettings)
        {
            session.EnsureConnection();
            return Observable.Timer(DateTimeOffset.UtcNow, period, Scheduler.Default)
                .Select(async _ =>
                {
                    // The filtered list can be empty if none of coreIds is present, and the
                    // sequence still emits it on every tick.
                    var result = await session.ReadPerformanceDataAsync(coreIds, resetMaxDelay, cpuSettings, CancellationToken.None);
                    result.ThrowOnError();
                    // only reset the peak delay once
                    resetMaxDelay = false;
                    return result;
                })
                .Select(r => r.Result.Value);
        }

        /// <summary>
        /// Poll latency data for a single core
        /// </summary>
        public static IObservable<RTimeCpuLatency> PollCpuLatency(
            this AdsSession session, int coreId, bool resetMaxLatency, TimeSpan period, TimeSpan timeout)
        {
            session.EnsureConnection();
            return Observable.Timer(DateTimeOffset.UtcNow, period, Scheduler.Default)
                .Select(async _ =>
                {
                    // Unlike the performance pollers, resetMaxLatency is never cleared, so when it
                    // is true every tick sends the reset request.
                    var result = await session.ReadCpuLatencyAsync(coreId, resetMaxLatency, CancellationToken.None);
                    result.ThrowOnError();
                    return result;
                })
                .Select(r => r.Result.Value);
        }

        /// <summary>
        /// Poll latency data for multiple cores
        /// </summary>
        public static IObservable<RTimeCpuLatency> PollCpuLatencies(
            this AdsSession session, int[] coreIds, bool resetMaxLatency, TimeSpan period, TimeSpan timeout)
        {
            session.EnsureConnection();
            var cancel = CancellationToken.None;
            // This is a cold sequence: nothing is read until it is subscribed, and each
            // subscription issues one ReadCpuLatencyAsync per entry of coreIds, in array order.
            var subscribe = coreIds.ToObservable()
                .Select(async c =>
                {
                    var r = await session.ReadCpuLatencyAsync(c, resetMaxLatency, cancel);
                    r.ThrowOnError();
                    return r;
                });
            // On every tick SelectMany subscribes to the per-core sequence again, so one tick
            // emits one RTimeCpuLatency per core id as separate elements. An empty coreIds array
            // emits nothing, and results from different ticks may interleave if reads outlast the
            // period.
            return Observable.Timer(DateTimeOffset.UtcNow, period, Scheduler.Default)
                .SelectMany(subscribe)
                .Select(r => r.Result.Value);
        }

        /// <summary>
        /// Read real-time performance data for a single core
        /// </summary>
        public static async Task<ResultValue<RTimePerformanceData>> ReadPerformanceDataAsync(
            this AdsSession session, int coreId, bool resetMaxDelay, RTimeCpuSettings cpuSettings, CancellationToken cancel)
        {
            // Reads all real-time cores and keeps the record whose 1-based CoreId equals coreId.
            // First throws InvalidOperationException when no record matches, and a failed read
            // returns the error code with a null value.
            var result = await session.ReadPerformanceDataAsync(resetMaxDelay, cpuSettings, cancel).ConfigureAwait(false);
            return result.Succeeded
                ? new ResultValue<RTimePerformanceData>(result.ErrorCode, result.Value.First(d => d.CoreId == coreId))
                : new ResultValue<RTimePerformanceData>(result.ErrorCode, null);
        }

        /// <summary>
        /// Read real-time performance data for multiple cores
        /// </summary>
        public static async Task<ResultValue<IList<RTimePerformanceData>>> ReadPerformanceDataAsync(
            this AdsSession session, int[] coreIds, bool resetMaxDelay, RTimeCpuSettings cpuSettings, CancellationToken cancel)
        {
            var result = await session.ReadPerformanceDataAsync(resetMaxDelay, cpuSettings, cancel).ConfigureAwait(false);
            if (result.Succeeded)
            {
                // Records whose core is not in coreIds are dropped, and ids with no record are
                // skipped without error. The list keeps the device's record order rather than the
                // order of coreIds, and duplicate ids do not duplicate records.
                var rtimeData = result.Value.Where(d => coreIds.Contains(d.CoreId)).ToList();
                return new ResultValue<IList<RTimePerformanceData>>(result.ErrorCode, rtimeData);
            }
            return new ResultValue<IList<RTimePerformanceData>>(result.ErrorCode, null);
        }

        /// <summary>
        /// Read real-time performance data for all real-time cores
        /// </summary>
        public static async Task<ResultValue<IList<RTimePerformanceData>>> ReadPerformanceDataAsync(
            this AdsSession session, bool resetMaxDelay, RTimeCpuSettings cpuSettings, CancellationToken cancel)
        {
            // EnsureConnection both checks the session and returns the connection used for the
            // read below.
            var connection = session.EnsureConnection();
            // Offset 38 is the plain read, and the offset below replaces it only when
            // resetMaxDelay is true.
            uint indexOffset = 38;
            if (resetMaxDelay)
            {
                indexOffset = 15; // RESET_MAX_ALL_TASK_LATENCY
            }
            var cpuCount = cpuSettings.RealTimeCores;
            // One 24-byte record per real-time core: with RealTimeCores = 4, the request is 96
            // bytes. cpuSettings must describe the same target, or the requested size and record
            // count will not match the device.
            var length = cpuCount * RTimePerformanceDataMarshaler.MarshalSize;
            var r = await connection.ReadAsync(0x0001, indexOffset, length, cancel).ConfigureAwait(false);
            if (r.Succeeded)
            {
                int offset = 0;
                var dataList = new List<RTimePerformanceData>();
                for (int x = 0; x < cpuCount; x++)
                {
                    // Unmarshal returns the bytes it consumed, 24 each time, so offset walks 0,
                    // 24, 48 and so on through the reply. Each record takes its core id from its
                    // own data, not from x.
                    offset += RTimePerformanceDataMarshaler.Unmarshal(r.Data.Span.Slice(offset), session.NetId, out var rtimeData);
                    dataList.Add(rtimeData);
                }
                // The list is handed out behind a read-only wrapper, so callers cannot add or
                // remove records.
                return new ResultValue<IList<RTimePerformanceData>>(r.ErrorCode, dataList.AsReadOnly());
            }
            else
            {
                return new ResultValue<IList<RTimePerformanceData>>(r.ErrorCode, null);
            }
        }

        public static async Task<ResultValue<RTimeCpuSettings>> ReadCpuSettingsAsync(this AdsSession session, CancellationToken cancel)
        {
            // Delegates to the connection overload after EnsureConnection supplies the connection.
            var connection = session.EnsureConnection();
            return await connection.ReadCpuSettingsAsync(cancel).ConfigureAwait(false);
        }

        /// <summary>
        /// Read the system's real-time CPU settings
        /// </summary>
        public static async Task<ResultValue<RTimeCpuSettings>> ReadCpuSettingsAsync(this AdsConnection connection, CancellationToken cancel)
        {
            // Always requests the full version-4 block of 96 bytes at offset 13 and parses it as
            // version 4, so Packages, ThreadsPerCore, CPUArch and CPUVendor are all read from the
            // reply.
            var r = await connection.ReadAsync(0x0001, 13, RTimeCpuSettingsMarshaler.MarshalSizeV4, cancel).ConfigureAwait(false);
            if (r.Succeeded)
            {
                RTimeCpuSettingsMarshaler.Unmarshal(r.Data.Span, connection.Address.NetId, 4, out var data);
                return new ResultValue<RTimeCpuSettings>(r.ErrorCode, data);
            }
            return new ResultValue<RTimeCpuSettings>(r.ErrorCode, null);
        }

        /// <summary>
        /// Read the latency data for a specific core
        /// </summary>
        public static async Task<ResultValue<RTimeCpuLatency>> ReadCpuLatencyAsync(this AdsSession session, int coreId, bool resetMaxLatency, CancellationToken cancel)
        {
            var connection = session.EnsureConnection();
            var buffer = new byte[4];
            // The caller's 1-based coreId is sent as a 0-based little-endian uint32: coreId 3 is
            // written as bytes 02 00 00 00.
            BinaryPrimitives.WriteUInt32LittleEndian(buffer, (uint)(coreId - 1));
            uint indexOffset = 2; // LOCAL_OFFS_IN_CPU__REQUEST__CYCLE_LATENCY_DATA
            if (resetMaxLatency)
            {
                indexOffset = 11; // LOCAL_OFFS_IN_CPU__RESET_MAX_TASK_LATENCY
            }
            // The written buffer selects the core and the reply is a 12-byte block. The returned
            // object keeps the caller's coreId, not a value taken from the reply.
            var result = await connection.ReadWriteAsync(0x0001, indexOffset, RTimeCpuLatencyMarshaler.MarshalSize, buffer, cancel);
            if (result.Succeeded)
            {
                RTimeCpuLatencyMarshaler.Unmarshal(result.Data.Span, session.NetId, coreId, out var data);
                return new ResultValue<RTimeCpuLatency>(result.ErrorCode, data);
            }
            else
            {
                return new ResultValue<RTimeCpuLatency>(result.ErrorCode, null);
            }
        }
    }

    /// <summary>
    /// System CPU latency data
    /// </summary>
    public class RTimeCpuLatency
    {
        /// <summary>
        /// The source ams address
        /// </summary>
        public readonly AmsNetId NetId;
        /// <summary>
        /// The core id
        /// </summary>
        public readonly int CoreId;
        /// <summary>
        /// Latency in ns
        /// </summary>
        public readonly int Latency;
        /// <summary>
        /// Max latency in ns
        /// </summary>
        public readonly int MaxLatency;
        /// <summary>
        /// Upper limit in ns
        /// </summary>
        public readonly int Limit;

        internal RTimeCpuLatency(AmsNetId netId, int coreId, int latency, int maxLatency, int limit)
        {
            this.NetId = netId;
            this.CoreId = coreId;
            this.Latency = latency;
            this.MaxLatency = maxLatency;
            this.Limit = limit;
        }

    }

    /// <summary>
    /// Parses latency, max latency and limit as three consecutive little-endian uint32 values, each
    /// cast to int. It returns 12, the bytes consumed, which equals MarshalSize.
    /// </summary>
    static class RTimeCpuLatencyMarshaler
    {
        public static int Unmarshal(ReadOnlySpan<byte> buffer, AmsNetId netId, int cpuId, out RTimeCpuLatency data)
        {
            int offset = 0;
            var latency = (int)BinaryPrimitives.ReadUInt32LittleEndian(buffer.Slice(offset));
            offset += 4;
            var maxLatency = (int)BinaryPrimitives.ReadUInt32LittleEndian(buffer.Slice(offset));
            offset += 4;
            var limit = (int)BinaryPrimitives.ReadUInt32LittleEndian(buffer.Slice(offset));
            offset += 4;
            data = new RTimeCpuLatency(netId, cpuId, latency, maxLatency, limit);
            return offset;
        }

        public static int MarshalSize => 12;
    }

    /// <summary>
    /// Real-time CPU settings
    /// </summary>
    public class RTimeCpuSettings
    {
        /// <summary>
        /// The source ams address
        /// </summary>
        public readonly AmsNetId NetId;
        /// <summary>
        /// The number of windows core
        /// </summary>
        public readonly int WindowsCores;
        /// <summary>
        /// The number of real time cores
        /// </summary>
        public readonly int NonWinCores;
        /// <summary>
        /// Bitmask (one per thread)
        /// </summary>
        public readonly ulong AffinityMask;
        /// <summary>
        /// The number of real-time cores
        /// </summary>
        public readonly int RealTimeCores;
        /// <summary>
        /// The official CPU type (legacy)
        /// </summary>
        public readonly uint CPUTypeLegacy;
        /// <summary>
        /// The official CPU family (legacy)
        /// </summary>
        public readonly uint CPUFamilyLegacy;
        /// <summary>
        /// The CPU frequency (MHz)
        /// </summary>
        public readonly uint CPUFrequency;
        /// <summary>
        /// The number of CPU packages
        /// </summary>
        public readonly uint Packages;
        /// <summary>
        /// The number of threads per core.
        /// Should be 2 when Hyper-Threading is enabled
        /// </summary>
        public readonly uint ThreadsPerCore;
        /// <summary>
        /// The CPU architecture
        /// </summary>
        public readonly CPUArchitecture CPUArch;
        /// <summary>
        /// The CPU vendor
        /// </summary>
        public readonly CPUVendor CPUVendor;

        /// <summary>
        /// cpuArch and cpuVendor are cast straight into their enums, so a value with no named
        /// member is kept as its plain number.
        /// </summary>
        internal RTimeCpuSettings(AmsNetId netId,
                int windowsCpus,
                int nonWindowsCpus,
                ulong affinityMask,
                int realTimeCpus,
                uint cpuType,
                uint cpuFamily,
                uint cpuFrequency,
                uint packages,
                uint threadsPerCore,
                uint cpuArch,
                uint cpuVendor)
        {
            this.NetId = netId;
            this.WindowsCores = windowsCpus;
            this.NonWinCores = nonWindowsCpus;
            this.AffinityMask = affinityMask;
            this.RealTimeCores = realTimeCpus;
            this.CPUTypeLegacy = cpuType;
            this.CPUFamilyLegacy = cpuFamily;
            this.CPUFrequency = cpuFrequency;
            this.Packages = packages;
            this.ThreadsPerCore = threadsPerCore;
            this.CPUArch = (CPUArchitecture)cpuArch;
            this.CPUVendor = (CPUVendor)cpuVendor;
        }

        /// <summary>
        /// Get a (1-based) array of CPU IDs for which the real-time kernel was configured
        /// </summary>
        public int[] CPUIDs
        {
            // Scans all 64 bits of AffinityMask and reports each set bit n as n + 1: a mask of 0x6
            // (bits 1 and 2) gives [2, 3], and a zero mask gives an empty array.
            get
            {
                var list = new List<int>();
                int offset = 0;
                while (offset < 64)
                {
                    // 1L << 63 is negative as a long but becomes the top bit once cast to ulong,
                    // so the > 0 test also works for bit 63.
                    if ((AffinityMask & (ulong)(1L << offset)) > 0ul)
                    {
                        list.Add(offset + 1);
                    }
                    ++offset;
                }
                return list.ToArray();
            }
        }
    }

    static class RTimeCpuSettingsMarshaler
    {
        /// <summary>
        /// Reads the fields in a fixed order. The base block is 32 bytes: two uint32 core counts, a
        /// uint64 affinity mask, then realTimeCpus, type, family and frequency as uint32. version
        /// selects how many later blocks follow, and the return value is the bytes consumed: 32, 64
        /// or 96.
        /// </summary>
        public static int Unmarshal(ReadOnlySpan<byte> buffer, AmsNetId netId, int version, out RTimeCpuSettings data)
        {
            int offset = 0;
            var windowsCpus = (int)BinaryPrimitives.ReadUInt32LittleEndian(buffer.Slice(offset));
            offset += 4;
            var nonWindowsCpus = (int)BinaryPrimitives.ReadUInt32LittleEndian(buffer.Slice(offset));
            offset += 4;
            var affinityMask = BinaryPrimitives.ReadUInt64LittleEndian(buffer.Slice(offset));
            offset += 8;
            var realTimeCpus = (int)BinaryPrimitives.ReadUInt32LittleEndian(buffer.Slice(offset));
            offset += 4;
            var cpuType = BinaryPrimitives.ReadUInt32LittleEndian(buffer.Slice(offset));
            offset += 4;
            var cpuFamily = BinaryPrimitives.ReadUInt32LittleEndian(buffer.Slice(offset));
            offset += 4;
            var cpuFrequency = BinaryPrimitives.ReadUInt32LittleEndian(buffer.Slice(offset));
            offset += 4;
            var packages = 0U;
            var threadsPerCore = 0U;
            var cpuArch = 0U;
            var cpuVendor = 0U;
            // Version 3 adds 32 bytes: packages, threads per core, architecture, vendor and four
            // reserved uint32 words. Below version 3 these four fields stay zero.
            if (version >= 3)
            {
                packages = BinaryPrimitives.ReadUInt32LittleEndian(buffer.Slice(offset));
                offset += 4;
                threadsPerCore = BinaryPrimitives.ReadUInt32LittleEndian(buffer.Slice(offset));
                offset += 4;
                cpuArch = BinaryPrimitives.ReadUInt32LittleEndian(buffer.Slice(offset));
                offset += 4;
                cpuVendor = BinaryPrimitives.ReadUInt32LittleEndian(buffer.Slice(offset));
                offset += 4;
                var reserved = new uint[4];
                // The reserved words are read only to move offset past them, so later blocks and
                // the returned size line up.
                for (int x = 0; x < reserved.Length; x++)
                {
                    reserved[x] = BinaryPrimitives.ReadUInt32LittleEndian(buffer.Slice(offset));
                    offset += 4;
                }
            }
            var reserved2 = new ulong[4];
            // Version 4 adds four reserved uint64 words (32 bytes), which move offset without
            // reaching RTimeCpuSettings.
            if (version >= 4)
            {
                for (int x = 0; x < reserved2.Length; x++)
                {
                    reserved2[x] = BinaryPrimitives.ReadUInt64LittleEndian(buffer.Slice(offset));
                    offset += 8;
                }
            }
            data = new RTimeCpuSettings(netId, windowsCpus, nonWindowsCpus, affinityMask, realTimeCpus, cpuType, cpuFamily, cpuFrequency, packages, threadsPerCore, cpuArch, cpuVendor);
            return offset;
        }

        /// <summary>
        /// Each version adds 32 bytes, giving 32, 64 and 96. These match the offsets Unmarshal
        /// returns for versions 2, 3 and 4.
        /// </summary>
        public static int MarshalSizeV2 => 32;

        public static int MarshalSizeV3 => MarshalSizeV2 + 32;

        public static int MarshalSizeV4 => MarshalSizeV3 + 32;
    }

    /// <summary>
    /// Real-time CPU performance data
    /// </summary>
    public class RTimePerformanceData
    {
        /// <summary>
        /// The source ams address
        /// </summary>
        public readonly AmsNetId NetId;
        /// <summary>
        /// The number of the RT core (1-based)
        /// </summary>
        public readonly int CoreId;
        /// <summary>
        /// The last recorded max delay in µs
        /// </summary>
        public readonly int LastDelay;
        /// <summary>
        /// The all time max delay in µs
        /// </summary>
        public readonly int MaxDelay;
        /// <summary>
        /// The max acceptable delay in µs
        /// </summary>
        public readonly int DelayLimit;
        /// <summary>
        /// The current CPU load in %
        /// </summary>
        public readonly int Load;
        /// <summary>
        /// The all time max CPU load in %
        /// </summary>
        public readonly int MaxLoad;

        internal RTimePerformanceData(AmsNetId netId,
            int coreId,
            int lastDelay,
            int maxDelay,
            int delayLimit,
            int cpuLoad,
            int maxCpuLoad)
        {
            this.NetId = netId;
            this.CoreId = coreId;
            this.LastDelay = lastDelay;
            this.MaxDelay = maxDelay;
            this.DelayLimit = delayLimit;
            this.Load = cpuLoad;
            this.MaxLoad = maxCpuLoad;
        }

    }

    static class RTimePerformanceDataMarshaler
    {
        /// <summary>
        /// Parses one 24-byte record of six consecutive little-endian uint32 values: core id, last
        /// delay, max delay, limit, load and max load, each cast to int. It returns 24 so the
        /// caller can step to the next record.
        /// </summary>
        public static int Unmarshal(ReadOnlySpan<byte> buffer, AmsNetId netId, out RTimePerformanceData data)
        {
            int offset = 0;
            var cpuId = (int)BinaryPrimitives.ReadUInt32LittleEndian(buffer.Slice(offset));
            offset += 4;
            var lastDelay = (int)BinaryPrimitives.ReadUInt32LittleEndian(buffer.Slice(offset));
            offset += 4;
            var maxDelay = (int)BinaryPrimitives.ReadUInt32LittleEndian(buffer.Slice(offset));
            offset += 4;
            var limit = (int)BinaryPrimitives.ReadUInt32LittleEndian(buffer.Slice(offset));
            offset += 4;
            var cpuLoad = (int)BinaryPrimitives.ReadUInt32LittleEndian(buffer.Slice(offset));
            offset += 4;
            var maxCpuLoad = (int)BinaryPrimitives.ReadUInt32LittleEndian(buffer.Slice(offset));
            offset += 4;
            // The raw id is shifted by one, so a raw 0 becomes CoreId 1 and matches the 1-based
            // ids that the rest of this code uses.
            data = new RTimePerformanceData(netId, cpuId + 1, lastDelay, maxDelay, limit, cpuLoad, maxCpuLoad);
            return offset;
        }

        /// <summary>
        /// It must equal the bytes Unmarshal consumes, because ReadPerformanceDataAsync multiplies
        /// it by the core count to size its request.
        /// </summary>
        public static int MarshalSize => 24;
    }
}
