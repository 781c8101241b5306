namespace TwinCAT.Measurement.Engine.Helper;

/// <summary>
/// Arithmetic on cycle times (100 ns ticks) and sizes.
/// </summary>
internal static class CycletimeHelper
{
    /// <summary>The value rounded up to a multiple of step.</summary>
    internal static long ICeiling(long value, long step) => step <= 0 ? value : (value + step - 1) / step * step;

    /// <summary>Notifications of a source are sent at the latest after one cycle.</summary>
    internal static long CalculateMaxDelay(long cycleTime) => Math.Max(cycleTime, 0);

    internal static long CalculateGreatestCommonDevisor(List<long> values)
    {
        long result = 0;
        foreach (long value in values)
        {
            long a = Math.Abs(result), b = Math.Abs(value);
            while (b != 0) (a, b) = (b, a % b);
            result = a;
        }
        return result;
    }
}
