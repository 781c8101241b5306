using System.IO;

namespace TwinCAT.IoT.Communication.Helper
{
    /// <summary>
    /// Reads 8-byte times from binary logs that store either DC times or FileTimes and converts to
    /// the requested form.
    /// </summary>
    internal static class BinaryReaderExtension
    {
        /// <summary>
        /// Reads an 8 byte filetime from the binary reader
        /// </summary>
        /// <param name="binaryIsDcTime">defines if binary file contains dc times or filetimes</param>
        internal static long ReadFileTime(this BinaryReader reader, bool binaryIsDcTime)
        {
            if (binaryIsDcTime)
            {
                return TimeHelper.DcTimeToFileTime(reader.ReadInt64());
            }
            else
            {
                return reader.ReadInt64();
            }
        }

        /// <summary>
        /// Reads an 8 byte dctime from the binary reader
        /// </summary>
        /// <param name="binaryIsDcTime">defines if binary file contains dc times or filetimes</param>
        internal static long ReadDcTime(this BinaryReader reader, bool binaryIsDcTime)
        {
            if (binaryIsDcTime)
            {
                return reader.ReadInt64();
            }
            else
            {
                return TimeHelper.FileTimeToDcTime(reader.ReadInt64());
            }
        }
        /// <summary>
        /// Reads an 8 byte sample time from the binary reader
        /// </summary>
        /// <param name="binaryIsDcTime">defines if binary file contains dc times or filetimes</param>
        internal static SampleTime ReadSampleTime(this BinaryReader reader, bool binaryIsDcTime)
        {
            return new SampleTime(reader.ReadInt64(), binaryIsDcTime);
        }

    }

    /// <summary>
    /// Holds a time in both formats; the one not given is derived through TimeHelper.
    /// </summary>
    struct SampleTime
    {
        /// <summary>
        /// Represents a Sample Time which can be requested as both DC or FileTime 
        /// </summary>
        /// <param name="time">requested value</param>
        /// <param name="isDcTime">specifies whther the time parameter is a DcTime or a FileTime value</param>
        public SampleTime(long time, bool isDcTime)
        {
            if(isDcTime)
            {
                DcTime = time;
                FileTime = TimeHelper.DcTimeToFileTime(time);
            }
            else
            {
                FileTime = time;
                DcTime = TimeHelper.FileTimeToDcTime(time);
            }
        }

        /// <summary>
        /// returns true if neither FileTime nor DcTime is set
        /// </summary>
        public bool IsEmpty
        {
            get
            {
                return FileTime == 0 && DcTime == 0;
            }
        }

        public long FileTime { get; private set; }

        public long DcTime { get; private set; }

        public long GetTime(bool isDcTime)
        {
            if (isDcTime)
            {
                return DcTime;
            }
            else
            {
                return FileTime;
            }
        }

        /// <summary>
        /// In DC form the cycle time is multiplied by 100, so it is treated as 100 ns units
        /// converted to ns, e.g. 10000 becomes 1000000; the FileTime form uses it as is.
        /// </summary>
        public SampleTime SubtractFileBase(uint cycletime, bool calcDc)
        {
            if(calcDc)
            {
                return new SampleTime(DcTime - (cycletime * 100L), true);
            }
            else
            {
                return new SampleTime(FileTime - (cycletime), false);
            }
            
        }
        /// <summary>
        /// Unlike SubtractFileBase, an empty time stays empty instead of being shifted.
        /// </summary>
        public SampleTime AddFileBase(uint cycletime, bool calcDc)
        {
            if(IsEmpty)
            {
                return default(SampleTime);
            }

            if(calcDc)
            {
                return new SampleTime(DcTime + (cycletime * 100L), true);
            }
            else
            {
                return new SampleTime(FileTime + (cycletime), false);
            }
        }
    }
}
