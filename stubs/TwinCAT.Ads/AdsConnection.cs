// Stand-in for the maker's ADS library (not served): called members only, written from the callers.
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace TwinCAT.Ads
{
    /// <summary>
    /// The connection of an <see cref="AdsSessionBase"/>: an <see cref="AdsClient"/> to the session's address that
    /// counts into the session's statistics and fails fast as the session settings say.
    /// </summary>
    public class AdsConnection : AdsClient
    {
        internal AdsConnection(AdsSessionBase session, IConfiguration? configuration, ILoggerFactory? loggerFactory)
            : base(session, session.Settings, session.Statistics, configuration, loggerFactory)
        {
        }

        /// <summary>The connection is connected and its last request did not end in a communication error.</summary>
        public bool IsActive => IsConnected && !IsLost;

        public bool Disposed => IsDisposed;

        /// <summary>The ADS client of this connection (the connection itself).</summary>
        public AdsClient Client => this;

        /// <summary>Reconnects if needed and reads the state of the target: true if it answered.</summary>
        public bool TryResurrect(out Exception? error)
        {
            if (!IsConnected)
            {
                Connect();
            }
            var result = TryReadState(out _);
            error = result == AdsErrorCode.NoError ? null : AdsErrorException.Create(result);
            return error is null;
        }

        /// <summary>Sets the system to Run (<see cref="AdsStateCommand.Reset"/>) or Config (<see cref="AdsStateCommand.Reconfig"/>) and waits for it.</summary>
        public Task<ResultWriteControl> RestartTwinCATAsync(AdsStateCommand requested, TimeSpan pollingPeriod, TimeSpan waitTimeout, bool noReInit, CancellationToken cancel)
            => SetAdsStateAsync(requested, pollingPeriod, waitTimeout, noReInit, false, cancel);

        /// <summary>
        /// Writes the state command (write control) to the target and, unless <paramref name="noWait"/>, reads its state every
        /// <paramref name="pollingPeriod"/> until it reached the state the command leads to, or <paramref name="waitTimeout"/>
        /// is over (<see cref="AdsErrorCode.ClientSyncTimeout"/>). With <paramref name="noReInit"/> nothing is written if the target is in that state already.
        /// </summary>
        public async Task<ResultWriteControl> SetAdsStateAsync(AdsStateCommand requested, TimeSpan pollingPeriod, TimeSpan waitTimeout, bool noReInit, bool noWait, CancellationToken cancel)
        {
            var before = await ReadStateAsync(cancel).ConfigureAwait(false);
            if (before.Failed)
            {
                return ResultWriteControl.CreateFailed(Address, before.ErrorCode, requested);
            }
            var target = TargetState(requested);
            if (noReInit && before.State.AdsState == target)
            {
                return ResultWriteControl.CreateSucceeded(Address, requested, before.State.AdsState, target, TimeSpan.Zero, 0);
            }
            var written = await WriteControlAsync((AdsState)requested, 0, cancel).ConfigureAwait(false);
            if (written.Failed || noWait)
            {
                return ResultWriteControl.Create(Address, written.Succeeded, written.ErrorCode, requested, before.State.AdsState, AdsState.Invalid, TimeSpan.Zero, 0);
            }
            var watch = Stopwatch.StartNew();
            var polls = 0;
            while (true)
            {
                var state = await ReadStateAsync(cancel).ConfigureAwait(false);
                polls++;
                if (state.Succeeded && state.State.AdsState == target)
                {
                    return ResultWriteControl.CreateSucceeded(Address, requested, before.State.AdsState, target, watch.Elapsed, polls);
                }
                if (watch.Elapsed >= waitTimeout)
                {
                    return ResultWriteControl.Create(Address, false, AdsErrorCode.ClientSyncTimeout, requested, before.State.AdsState, state.State.AdsState, watch.Elapsed, polls);
                }
                await Task.Delay(pollingPeriod, cancel).ConfigureAwait(false);
            }
        }

        /// <summary>The state a state command leads to: Reset runs, Reconfig configures, the others have the state of their value.</summary>
        private static AdsState TargetState(AdsStateCommand command) => command switch
        {
            AdsStateCommand.Reset => AdsState.Run,
            AdsStateCommand.Reconfig => AdsState.Config,
            _ => (AdsState)command,
        };
    }
}
