/*
 * Enumerates two timestamp representations, numbered 0 and 1, for CSV streams.
 */
using System.IO;

namespace TwinCAT.IoT.Communication.Stream
{
    public enum CsvTimestampFormat
    {
        FileTimeUtc = 0,
        DateTimeString = 1,
    }

    
}
