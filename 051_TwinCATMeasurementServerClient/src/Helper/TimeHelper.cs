namespace TwinCAT.Measurement.Server.Client.Helper;

/// <summary>
/// Converts between milliseconds and the server's time base (100 ns ticks).
/// </summary>
public static class TimeHelper
{
    private const long TICKS_PER_MS = 10000;

    public static long MsToDcBase(long ms) => ms * TICKS_PER_MS;

    public static double DcBaseToMs(long dcBase) => (double)dcBase / TICKS_PER_MS;
}
