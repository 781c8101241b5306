using TwinCAT.Ads;

namespace TwinCAT.SystemService
{
    /// <summary>
    /// ADS states that the state controller writes to systems, as their <see cref="AdsState"/> numbers.
    /// </summary>
    public enum CommandAdsState : ushort
    {
        tcAdsStReset = (ushort)AdsState.Reset,
        tcAdsStRun = (ushort)AdsState.Run,
        tcAdsStStop = (ushort)AdsState.Stop,
        tcAdsStConfig = (ushort)AdsState.Config,
    }
}
