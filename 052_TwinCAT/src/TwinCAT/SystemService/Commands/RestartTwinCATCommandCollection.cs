namespace TwinCAT.SystemService.Commands
{
    using TwinCAT.Ads;
    using TwinCAT.Core;
    using TwinCAT.Utilities.Commands;
    using System.Collections.Generic;

    /// <summary>
    /// Restarts the runtime on a set of target systems.
    /// </summary>
    /// <seealso cref="TwinCAT.Core.CommandCollection" />
    public class RestartTwinCATCommandCollection : CommandCollection
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="RestartTwinCATCommandCollection" /> class.
        /// </summary>
        /// <param name="netIds">The net ids.</param>
        /// <param name="request">The request.</param>
        /// <param name="noReinit">if set to <c>true</c> [no reinit].</param>
        /// <param name="noWait">if set to <c>true</c> [no wait].</param>
        /// <param name="pollingRate">The polling rate.</param>
        /// <param name="waitTimeout">The wait timeout.</param>
        /// <param name="force">if set to <c>true</c> [force].</param>
        /// <param name="communicationTimeout">The communication timeout.</param>
        /// <param name="context">The context.</param>
        public RestartTwinCATCommandCollection(IList<AmsNetId> netIds, AdsStateCommand request, bool noReinit, bool noWait, int pollingRate, int waitTimeout, bool force, int communicationTimeout, SystemServiceContext context)
            : base("RestartTwinCATCommandCollection", false, ParallelizationType.Parallel, false, System.TimeSpan.FromMilliseconds(waitTimeout + 2000), context)
        {
            // One restart command is made per net id, with the commands fired in parallel; an
            // empty list gives an empty collection.
            foreach (var n in netIds)
            {
                var cmd = new RestartTwinCATCommand(n, request, noReinit, noWait, pollingRate, waitTimeout, force, communicationTimeout, context);
                // The communication timeout is passed to the constructor and is also set again as
                // the command's Timeout.
                cmd.Timeout = communicationTimeout;
                base.Add(cmd);
            }
        }
    }
}
