/*
 * Chooses how CSV timestamps are written: UTC file time or date-time text.
 */
namespace TwinCAT.IoT.Communication.Stream
{
    public enum CsvTimestampFormat
    {
        FileTimeUtc,
        DateTimeString
    }
}
