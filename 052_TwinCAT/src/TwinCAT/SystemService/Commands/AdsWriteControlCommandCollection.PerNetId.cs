namespace TwinCAT.SystemService.Commands
{
    using TwinCAT.Ads;
    using TwinCAT.Core;
    using TwinCAT.Utilities.Commands;
    using System.Collections.Generic;

    /// <summary>
    /// Writes an ADS state to the same port of several systems: one <see cref="AdsWriteControlCommand"/>
    /// a NetId, fired in parallel.
    /// </summary>
    public partial class AdsWriteControlCommandCollection
    {
        public AdsWriteControlCommandCollection(IList<AmsNetId> netIds, int port, AdsStateCommand adsState, bool skipWaitForState, bool forceSystemControlState,
            int tryCount, int sleepTime, bool clearCache, int retryCount, CommandContext context)
            : base("AdsWriteControlCommandCollection", false, ParallelizationType.Parallel, false, System.TimeSpan.FromMilliseconds(sleepTime + 2000), context)
        {
            foreach (var netId in netIds)
            {
                base.Add(new AdsWriteControlCommand(new AmsAddress(netId, port), adsState, skipWaitForState, forceSystemControlState, tryCount, sleepTime, clearCache, retryCount, context));
            }
        }
    }
}
