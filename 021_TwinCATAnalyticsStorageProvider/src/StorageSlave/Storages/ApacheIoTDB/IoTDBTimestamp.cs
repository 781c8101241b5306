/*
 * Converts between IoTDB raw timestamps at a chosen precision and .NET time values, all counted
 * from the Unix epoch. TryParse reads the precision from text. Conversions toward IoTDB go through
 * FromUnixTicks and conversions back go through ToDateTimeOffset, with FloorDiv rounding negative
 * values toward earlier times.
 */
namespace TwinCAT.Analytics.StorageProvider.StorageSlave.Storages.ApacheIoTDB;

internal static class IoTDBTimestamp
{
    private const long TicksPerMicrosecond = 10L;
    private const long UnixEpochTicks = 621355968000000000L; // DateTime(1970,1,1,0,0,0,UTC) in DateTime.Ticks
    private const long FileTimeTicksAtUnixEpoch = 116444736000000000L;

    /// <summary>
    /// Accepts short, singular and plural unit names after trimming and lowercasing; null or
    /// unknown text returns false with Milliseconds as the fallback.
    /// </summary>
    public static bool TryParse(string precisionValue, out IoTDBTimePrecision precision)
    {
        switch (precisionValue?.Trim().ToLowerInvariant())
        {
            case "ns":
            case "nanosecond":
            case "nanoseconds":
                precision = IoTDBTimePrecision.Nanoseconds;
                return true;
            case "us":
            case "microsecond":
            case "microseconds":
                precision = IoTDBTimePrecision.Microseconds;
                return true;
            case "ms":
            case "millisecond":
            case "milliseconds":
                precision = IoTDBTimePrecision.Milliseconds;
                return true;
            default:
                precision = IoTDBTimePrecision.Milliseconds;
                return false;
        }
    }

    public static DateTimeOffset ToDateTimeOffset(long rawTimestamp, IoTDBTimePrecision precision)
    {
        // Nanoseconds are floored to 100-ns ticks, so raw -150 gives -2 ticks rather than -1;
        // microseconds use a checked multiply and throw OverflowException when too large.
        return precision switch
        {
            IoTDBTimePrecision.Nanoseconds => DateTimeOffset.UnixEpoch.AddTicks(FloorDiv(rawTimestamp, 100L)),
            IoTDBTimePrecision.Microseconds => DateTimeOffset.UnixEpoch.AddTicks(checked(rawTimestamp * TicksPerMicrosecond)),
            _ => DateTimeOffset.FromUnixTimeMilliseconds(rawTimestamp),
        };
    }

    private static long FromUnixTicks(long unixTicks, IoTDBTimePrecision precision)
    {
        // Reverse direction: 25 unix ticks give 2 microseconds, and -25 give -3.
        return precision switch
        {
            IoTDBTimePrecision.Nanoseconds => checked(unixTicks * 100L),
            IoTDBTimePrecision.Microseconds => FloorDiv(unixTicks, TicksPerMicrosecond),
            _ => FloorDiv(unixTicks, TicksPerMicrosecond * 1000L),
        };
    }

    /// <summary>
    /// Floor division for positive divisors: -7/2 truncates to -3 with remainder -1, so -4 is
    /// returned.
    /// </summary>
    private static long FloorDiv(long dividend, long divisor)
    {
        long quotient = dividend / divisor;
        bool exact = dividend % divisor == 0;
        bool nonNegative = dividend >= 0;

        return exact || nonNegative ? quotient : (quotient - 1);
    }

    public static long FromDateTimeOffset(DateTimeOffset value, IoTDBTimePrecision precision)
    {
        return FromUnixTicks(value.UtcTicks - UnixEpochTicks, precision);
    }

    public static long FromFileTime(long fileTime, IoTDBTimePrecision precision)
    {
        // Subtracting the constant moves a FILETIME count onto the Unix epoch.
        return FromUnixTicks(fileTime - FileTimeTicksAtUnixEpoch, precision);
    }

    /// <summary>
    /// Only the nanosecond multiply can overflow, so other precisions take the normal path; a diff
    /// beyond long.MaxValue/100 is clamped to long.MaxValue or long.MinValue instead of throwing.
    /// </summary>
    public static long FromFileTimeSaturating(long fileTime, IoTDBTimePrecision precision)
    {
        if (precision != IoTDBTimePrecision.Nanoseconds)
        {
            return FromFileTime(fileTime, precision);
        }

        long diff = fileTime - FileTimeTicksAtUnixEpoch;

        if (diff > 0 && diff > (long.MaxValue / 100L))
        {
            return long.MaxValue;
        }

        if (diff < 0 && diff < (long.MinValue / 100L))
        {
            return long.MinValue;
        }

        return diff * 100L;
    }
}
