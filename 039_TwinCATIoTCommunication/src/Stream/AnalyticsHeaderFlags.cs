using System;
using System.Text;

namespace TwinCAT.IoT.Communication.Stream
{

    /// <summary>
    /// Bit flags describing the binary sample layout; readers must check them before parsing each
    /// sample.
    /// </summary>
    [Flags]
    public enum AnalyticsHeaderFlags : uint
    {
        /// <summary>
        /// With no bits set there are no timestamps, so sample times must come from the cycle time.
        /// </summary>
        None = 0,

        /// <summary>
        /// Includes timestamp of the first sample at the header (8 byte)
        /// </summary>
        HeadTimeStamp = 0x1,

        /// <summary>
        /// Includes timestamp at each sample (8 byte)
        /// </summary>
        SampleTimeStamp = 0x2,

        /// <summary>
        /// Timestamp format is .NET Ticks (= FILETIME + 5811988032000000000)
        /// </summary>
        DCTime = 0x4,

        /// <summary>
        /// [not used]
        /// </summary>
        Reserved = 0x8,

        /// <summary>
        /// Simple Runlength Encoding.
        /// Used to compress data that has repeating bytes consecutively.
        /// Uses extra data in bytes that represents the number of times that particular bytes will repeat, in binary
        /// Runlength Entry contains 1 byte of value and a 7 (int). (e.g. result: 01 13 as 5 -> 101 in binary 133 -> 101 ('5') + 1 1001 ('1') + 0011 ('3'))
        /// Important: A RL-Entry counts for 2 entries, because it holds the value and its repetition!
        /// </summary>
        Compression_RL = 0x10,

        /// <summary>
        /// [not used]
        /// </summary>
        Compression_Reserved = 0x20,

        /// <summary>
        /// [not used]
        /// </summary>
        Compression_Reserved2 = 0x40,

        /// <summary>
        /// [not used]
        /// </summary>
        Compression_All = 0x10 | 0x20 | 0x40,

        /// <summary>
        /// Always 1 if not used, unused samples = not used (deleted!)
        /// Used if some vars have >1 cyletime and not all samples are valid (for each cycle)
        /// usually used only if TimeStamps are recorded
        /// </summary>
        SupportSample = 0x100,

        /// <summary>
        /// [not used]
        /// </summary>
        Eventbased = 0x200,

        /// <summary>
        /// Sample can have an variable size. The body of the sample is usually pretty static, but some data can have different sizes (e.g. strings)
        /// The last Ulnt32 (4 byte / 32bit) value in the sample body contains the offset to the beginning of the variable data.
        /// This offset is relative to the sample data start.
        /// </summary>
        SampleHeaderDataSize = 0x400
    }
}
