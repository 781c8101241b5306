namespace TwinCAT.Analytics.StorageProvider.Storage
{
    /// <summary>
    /// Time units of the recorded streams, whose cycle times and timestamps count 100 ns ticks.
    /// </summary>
    public static class TimeConstants
    {
        public const long ticksInMS = System.TimeSpan.TicksPerMillisecond;
    }
}
