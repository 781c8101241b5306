#nullable enable

namespace TwinCAT.IoT.Communication.Helper;
/// <summary>
/// Hard-coded converstion function for converting FileTime (timestamped acc
/// to .NET) to their equivalent DCTime timestamp (timestamp acc to TcCOM).
/// </summary>
/// <remarks>
/// There are two timestamp formats on a Windows system:
/// - FileTime as returned from <c>DateTimeOffset.UtcNow.ToFileTime()</c>
/// - DcTime, nanoseconds since 2000-01-01 (UTC)
/// .
/// They are bijective, use the functions <see cref="FileTimeToDcTime"/>
/// and <see cref="DcTimeToFileTime"/> to convert one into the other.
///</remarks>
public static class TimeHelper
{
    /// <summary>
    /// The DcTime origin expressed in FileTime ticks. FileTime counts 100 ns ticks and DcTime
    /// counts nanoseconds.
    /// </summary>
    private const long DCSTARTIME_IN_FILETIME = 125911584000000000;
    private const long FILETIME_TO_DCTIME_FACTOR = 100;

    /// <summary>
    /// Convert a .NET timestamp FileTime into the TcCOM compatible DcTime,
    /// as used in the TwinCAT ADS API navigation services type <see cref="TwinCAT.Ads.AdsNotificationAttribute"/>.
    /// </summary>
    /// <param name="fileTime"><c>DateTimeOffset.UtcNow.ToFileTime()</c></param>
    /// <returns>
    /// Equivalent timestamp in DcTime format;
    /// see <see cref="TwinCAT.Ads.AdsNotificationAttribute.TimeStamp"/>.
    /// </returns>
    public static long FileTimeToDcTime(long fileTime)
    {
        // Example: fileTime = DCSTARTIME_IN_FILETIME + 3 gives 300. Times before the origin give
        // negative values.
        return (fileTime - DCSTARTIME_IN_FILETIME) * FILETIME_TO_DCTIME_FACTOR;
    }
    /// <summary>
    /// Convert a TcCOM compatible DcTime timestamp, as used in
    /// the TwinCAT ADS API navigation services
    /// type <see cref="TwinCAT.Ads.AdsNotificationAttribute.TimeStamp"/>,
    /// into the equivalent .NET timestamp FileTime.
    /// </summary>
    /// <returns>The .NET FileTime time stamp.</returns>
    /// <param name="dcTime">DateTime time.</param>
    public static long DcTimeToFileTime(long dcTime)
    {
        // Integer division drops the sub-100 ns remainder. dcTime 250 and 299 both give
        // DCSTARTIME_IN_FILETIME + 2, so converting 250 there and back returns 200.
        return (dcTime / FILETIME_TO_DCTIME_FACTOR + DCSTARTIME_IN_FILETIME);
    }

}
