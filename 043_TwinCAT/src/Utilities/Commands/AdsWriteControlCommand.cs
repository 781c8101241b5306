/*
 * Asks an ADS target to change its ADS state and keeps the outcome. The constructors replace
 * non-positive polling rate, wait timeout and communication timeout with defaults. The
 * AdsStateCommand overloads wrap the command in a StateInfo. Session handling skips the shared
 * registry: each OnGetSession creates and connects a dedicated FastWriteThrough session, and
 * OnReleaseSession disposes it. OnExecuteAsync takes that session's connection and refuses Stop on
 * the system service port. It then awaits SetAdsStateAsync and stores the returned
 * ResultWriteControl in Result.
 */
namespace TwinCAT.Utilities.Commands
{
    using System;
    using System.Threading;
    using System.Threading.Tasks;

    using TwinCAT;
    using TwinCAT.Ads;
    using TwinCAT.Core;
    using TwinCAT.PlugInFramework;
    using TwinCAT.Services;

    public class AdsWriteControlCommand : AdsCommand
    {
        /// <summary>
        /// A value of -1 means unset; the constructor turns it into a default.
        /// </summary>
        private int _pollingRate = -1;
        private int _waitTimeout = -1;
        private bool _noWait;
        private StateInfo _request;
        private bool _noReInit;
        /// <summary>
        /// Created by OnGetSession and disposed by OnReleaseSession, which the base Dispose reaches
        /// through ReleaseSession.
        /// </summary>
        private AdsSession? _fastWriteThrougSession;
        /// <summary>
        /// Holds the default value until OnExecuteAsync has completed.
        /// </summary>
        private ResultWriteControl _result;

        public AdsWriteControlCommand(AmsAddress address, StateInfo info, bool noReinit, bool noWait,
            int pollingRate, int waitTimeout, bool force, int communicationTimeout, CommandContext context)
            : base("WriteControl", address, force, context)
        {
            this._request = info;
            this._noReInit = noReinit;
            this._noWait = noWait;
            // Assigns the inherited field directly, not through the Timeout setter.
            this.timeout = communicationTimeout;
            this._pollingRate = pollingRate;
            this._waitTimeout = waitTimeout;

            var Service = GetCommunicationService();

            // A non-positive communication timeout becomes 100 ms, for a local NetId and a remote
            // one alike.
            if (this.timeout <= 0)
            {
                if (this.address.NetId.IsLocal)
                {
                    this.timeout = 100;
                }
                else
                {
                    this.timeout = 100;
                }
            }
            if (this._pollingRate <= 0)
            {
                // For example, a polling rate of 0 or -1 becomes 200 ms.
                this._pollingRate = 200;
            }
            if (this._waitTimeout <= 0)
            {
                // Uses the service's restart timeout in whole milliseconds, truncated by the cast:
                // 2500.7 ms becomes 2500.
                this._waitTimeout = (int)Service.RestartTwinCATTimeout.TotalMilliseconds;
            }

        }

        /// <summary>
        /// Uses noReinit false, noWait false and force true. The -1 values pick the defaults: 200
        /// ms polling, the restart timeout and a 100 ms communication timeout.
        /// </summary>
        public AdsWriteControlCommand(AmsAddress address, AdsStateCommand command, CommandContext context)
            : this(address, command, false, false, -1, -1, true, -1, context)
        {
        }

        public AdsWriteControlCommand(AmsAddress address, AdsStateCommand command,
            bool noReinit, bool noWait, int pollingRate, int waitTimeout,
            bool force, int communicationTimeout,
            CommandContext context)
            : this(
                  address, 
                  new StateInfo((AdsState)command, 0), noReinit, noWait, pollingRate, waitTimeout,
                  force, communicationTimeout,
                  context)
        {
        }


        /// <summary>
        /// The base ownership bookkeeping is bypassed: nothing is looked up in or added to the
        /// shared sessions.
        /// </summary>
        protected override AdsSession? OnGetSession()
        {
            var sessions = GetSessions();
            var onlineMode = sessions.OnlineMode;

            // Always create session
            _fastWriteThrougSession = new AdsSession(address, SessionSettings.FastWriteThrough);
            _fastWriteThrougSession.Connect();
            return _fastWriteThrougSession;
        }

        /// <summary>
        /// The base OnReleaseSession is not called, so the shared registry is left untouched.
        /// </summary>
        protected override void OnReleaseSession()
        {
            _fastWriteThrougSession?.Dispose();
            _fastWriteThrougSession = null;
        }

        protected override async Task<bool> OnExecuteAsync(IProgressProvider? progress, CancellationToken cancel)
        {
            // Calls GetSession rather than Session, so a new session is created and connected for
            // the run.
            var connection = GetSession().Connection;
            if (connection == null)
                throw new TargetNotConnectedException(this.Address);
            // Converts the requested AdsState back to the command type through its ushort value.
            var adsState = (AdsStateCommand)((ushort)this._request.AdsState);

            // The guard only covers Stop on the system service port; other ports and other
            // commands pass through.
            if (address.Port == (int)AmsPort.SystemService && adsState == AdsStateCommand.Stop)
                throw new AdsException($"Cannot set '{Address}' to '{adsState}'. This would leave the target system unavailable for ADS!");

            // Milliseconds become TimeSpans, for example 200 becomes 0.2 s.
            var pooling = TimeSpan.FromMilliseconds(_pollingRate);
            var waitTimeout = TimeSpan.FromMilliseconds(_waitTimeout);

            this._result = await connection.SetAdsStateAsync(
                adsState,
                pooling,
                waitTimeout,
                _noReInit, _noWait,
                cancel).ConfigureAwait(false);

            // Success is marked only after the awaited call returns; an exception from
            // SetAdsStateAsync propagates before this point.
            SetSucceeded(true);
            return true;
        }

        public ResultWriteControl Result => this._result;


    }
}
