/*
 * Restarts or reconfigures a TwinCAT system over ADS through the system service port, on its own
 * fast-write-through session that the command opens and later disposes. The constructor accepts
 * only Reset or Reconfig and replaces a zero or negative timeout, polling rate or wait timeout
 * with a default. With waiting enabled, execution calls RestartTwinCATAsync and waits for the
 * target. With noWait, it reads the current state and writes the control request at most once,
 * without waiting for the transition. The outcome is kept as a ResultWriteControl exposed by
 * Result.
 */
namespace TwinCAT.Utilities.Commands
{
    using System;
    using System.Threading;
    using System.Threading.Tasks;
    using TwinCAT;
    using TwinCAT.Ads;
    using TwinCAT.Core;
    using TwinCAT.SystemService;

    public class RestartTwinCATCommand : AdsCommand
    {
        AdsStateCommand _requested;
        bool _noReinit;
        bool _noWait;
        ResultWriteControl _result;
        AdsSession _fastWriteThrougSession;

        /// <summary>
        /// Defaults to no reinit suppression, waiting enabled and force on, with all timing values
        /// at -1 so the main constructor picks its defaults.
        /// </summary>
        public RestartTwinCATCommand(AmsNetId netId, AdsStateCommand command, CommandContext context) : this(netId, command, false, false, -1, -1, true, -1, context)
        {

        }

        private int _waitTimeout = -1;
        private int _pollingRate = -1;

        public RestartTwinCATCommand(AmsNetId netId, AdsStateCommand command, bool noReinit, bool noWait, int pollingRate, int waitTimeout, bool force, int communicationTimeout, CommandContext context) : base("RestartTwinCAT", new AmsAddress(netId, AmsPort.SystemService), force, context)
        {
            switch (command)
            {
                case AdsStateCommand.Reset:
                case AdsStateCommand.Reconfig:
                    this.timeout = communicationTimeout;
                    this._requested = command;
                    this._noReinit = noReinit;
                    this._waitTimeout = waitTimeout;
                    this._pollingRate = pollingRate;
                    this._noWait = noWait;

                    var communicationService = this.GetCommunicationService();


                    if (this.timeout <= 0)
                    {
                        if (this.address.NetId.IsLocal)
                            this.timeout = 100;
                        else
                            this.timeout = 100;
                    }

                    if (this._pollingRate <= 0)
                    {
                        // TwinCAT default
                        this._pollingRate = 200;
                    }
                    // A wait timeout of zero or less falls back to the communication service's
                    // RestartTwinCATTimeout, so a 30 s setting becomes 30000 ms.
                    if (this._waitTimeout <= 0)
                    {
                        // TwinCAT default
                        this._waitTimeout = (int) communicationService.RestartTwinCATTimeout.TotalMilliseconds;
                    }
                    break;

                default:
                    // Any command other than Reset or Reconfig is rejected here, before any state
                    // is stored.
                    throw new ArgumentException("Wrong requested state!", "command");
            }
        }

        protected override async Task<bool> OnExecuteAsync(IProgressProvider progress, CancellationToken cancel)
        {
            var session = this.GetSession();

            var connection = session.Connection;
            // Without an open connection nothing is sent, and the command fails with
            // ClientPortNotOpen.
            if (connection is not null)
            {
                // Make sure the connection is reset
                if (this.force)
                {
                    // With force, the connection's fail-fast handler is reset before any request
                    // goes out.
                    FailFastHandlerResetter.Reset(connection);
                }

                if (this._noWait == false)
                {
                    // Resetting fail fast is necessary for the RestartTwinCATAsync() call - otherwise ClosePortAsync() call might throw a timeout exception
                    using var cookie = new FailFastHandlerDisabler(connection);
                    var response = await connection.RestartTwinCATAsync(_requested, TimeSpan.FromMilliseconds(this._pollingRate), TimeSpan.FromMilliseconds(this._waitTimeout), _noReinit, cancel)
                        .ConfigureAwait(false);

                    this.SetResult(response);
                }
                else
                {

                    var nextStateResult = await connection.ReadStateAsync(cancel).ConfigureAwait(false);
                    if (nextStateResult.Succeeded)
                    {
                        var nextState = nextStateResult.State.AdsState;
                        // With noReinit, the wanted state is derived first: Reset maps to Run and
                        // Reconfig to Config. The Error default cannot remain, since the
                        // constructor admits only these two commands.
                        if (this._noReinit)
                        {
                            var targetState = AdsState.Error;
                            if (this._requested == AdsStateCommand.Reset)
                                targetState = AdsState.Run;
                            else if (this._requested == AdsStateCommand.Reconfig)
                                targetState = AdsState.Config;

                            // The control request is written only when the target is not already
                            // in the wanted state. Otherwise a success result is recorded with no
                            // write, for example Reconfig while the target already reports Config.
                            if (nextState != targetState)
                            {
                                // The command's numeric value is cast straight to AdsState for
                                // WriteControlAsync. The result records the state read before the
                                // write and a default end state, since no later state is read.
                                var writeControlResult = await connection.WriteControlAsync((AdsState) ((short) this._requested), 0, cancel).ConfigureAwait(false);
                                this.SetResult(ResultWriteControl.Create(session.Address, writeControlResult.Succeeded, writeControlResult.ErrorCode, this._requested, nextState, default(AdsState), TimeSpan.Zero, 0));
                            }
                            else
                                this.SetResult(ResultWriteControl.CreateSucceeded(session.Address, this._requested, nextState, targetState, TimeSpan.Zero, 0));
                        }
                        else
                        {
                            var writeControlResult = await connection.WriteControlAsync((AdsState) ((short) this._requested), 0, cancel).ConfigureAwait(false);

                            this.SetResult(ResultWriteControl.Create(session.Address, writeControlResult.Succeeded, writeControlResult.ErrorCode, this._requested, nextState, default(AdsState), TimeSpan.Zero, 0));
                        }
                    }
                    else
                    {
                        this.SetResult(ResultWriteControl.CreateFailed(session.Address, nextStateResult.ErrorCode, this._requested));
                    }
                }

                // Succeeded is set whenever a connection existed, even when the recorded result
                // holds a failed write or state read, so callers must inspect Result for those
                // cases.
                this.SetSucceeded(true);
            }
            else
                this.SetError(AdsErrorException.Create(AdsErrorCode.ClientPortNotOpen));

            return this.IsSucceeded;
        }

        public ResultWriteControl Result
        {
            get
            {
                return this._result;
            }
        }

        private void SetResult(ResultWriteControl result)
        {
            this._result = result;
        }

        protected override AdsSession OnGetSession()
        {
            var sessions = base.GetSessions();
            var onlineMode = sessions.OnlineMode;

            // Each call creates and connects a new session instead of taking one from the shared
            // pool, and OnReleaseSession disposes it.
            this._fastWriteThrougSession = new AdsSession(this.address, SessionSettings.FastWriteThrough);
            this._fastWriteThrougSession.Connect();

            return this._fastWriteThrougSession;
        }

        protected override void OnReleaseSession()
        {
            if (this._fastWriteThrougSession != null)
            {
                this._fastWriteThrougSession.Dispose();
            }
            this._fastWriteThrougSession = null;
        }
    }
}
