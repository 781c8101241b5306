/*
 * Command that reads the AMS router status of a reachable target and exposes it as a
 * RouterStatusInfoResult snapshot. The constructor resolves the target's route and refuses
 * unreachable targets. Execution connects to the target's router port and reads the status record
 * under a timeout, falling back to a second read on errors some platforms return. The decoded
 * status is stored and a failure is raised as ConnectionException. Each access to Result builds a
 * new snapshot from the command's processing result and stored status.
 */
using System;
using System.Runtime.InteropServices;
using TwinCAT.Ads;
using TwinCAT.Ads.Internal;
using TwinCAT.Core;
using TwinCAT.Router.Native;
using TwinCAT.Services;
using TwinCAT.Utilities;
using System.Threading;
using System.Threading.Tasks;

namespace TwinCAT.Router
{
    public class GetRouterInfoCommand : RouterCommand
    {
        private const uint RouterInfoIndexGroup = 1;
        private const uint RouterIndexOffset = 1;

        IRoute _routeTarget;
        RouterStatusInfo64 _routerStatusInfo;
        private TimeSpan _timeout = CommunicationService.DefaultShortCommunicationTimeout;


        public GetRouterInfoCommand(AmsNetId netId, RouterCommandContext context)
            : base("GetRouterInfoCommand", context)
        {
            // Replaces the field's default with the service's short communication timeout.
            _timeout = this.GetCommunicationService().ShortCommunicationTimeout;

            var route = base.GetSystemService().LookupReachableRoute(netId);
            if (route == null)
            {
                // The constructor throws when the target cannot be reached, so the command never
                // holds a null route.
                throw new TargetNotConnectedException(netId);
            }
            _routeTarget = route;
        }

        public IRoute Target
        {
            get { return _routeTarget; }
        }

        /// <summary>
        /// Gets/Sets the <see cref="TimeSpan"/> for the timeout. 
        /// </summary>
        public TimeSpan Timeout
        {
            get { return _timeout; }
            set { _timeout = value; }
        }


        protected override bool OnExecute(IProgressProvider progress)
        {
            AmsAddress amsPort = new AmsAddress(_routeTarget.NetId, AmsPort.Router);
            using (new OwnedSessionAdder(amsPort, this))
            {
                _ = base.GetSessions()[amsPort];
                var adsClient = base.EnsureConnection(amsPort);

                // The TimeSpan is passed as whole milliseconds. Example: 2.5 s becomes 2500.
                var result = getRouterStatusInfo(adsClient, (int)_timeout.TotalMilliseconds);
                // The value is stored before the failure check. On failure it is null, because the
                // reader returns no data in that case.
                _routerStatusInfo = result.Value;

                if (result.Failed)
                {
                    throw new ConnectionException(amsPort, AdsErrorException.Create(result.ErrorCode));
                }
            }
            // set succeeded:
            SetSucceeded(true);
            return IsSucceeded;
        }

        protected override async Task<bool> OnExecuteAsync(IProgressProvider progress, CancellationToken cancel)
        {
            var address = new AmsAddress(_routeTarget.NetId, AmsPort.Router);
            using (new OwnedSessionAdder(address, this))
            {
                var adsClient = base.EnsureConnection(address);
                var timeoutCancellation = new CancellationTokenSource(_timeout);
                // Linking the tokens lets either the timeout or the caller's token stop the read.
                var linkedCancellation = CancellationTokenSource.CreateLinkedTokenSource(timeoutCancellation.Token, cancel);

                var result = await getRouterStatusInfoAsync(adsClient, linkedCancellation.Token).ConfigureAwait(false);

                _routerStatusInfo = result.Value;

                if (result.Failed)
                {
                    throw new ConnectionException(address, AdsErrorException.Create(result.ErrorCode));
                }
            }
            SetSucceeded(true);
            return IsSucceeded;
        }

        internal static ResultValue<RouterStatusInfo64> getRouterStatusInfo(AdsConnection address, int timeout)
        {
            var cts = new CancellationTokenSource(timeout);
            return AsyncHelper.RunSync(() => getRouterStatusInfoAsync(address, cts.Token));
        }

        internal static async Task<ResultValue<RouterStatusInfo64>> getRouterStatusInfoAsync(AdsConnection connection, CancellationToken cancel)
        {
            ResultValue<RouterStatusInfo64> result = ResultValue<RouterStatusInfo64>.Empty;
            int readLength = RouterStatusInfo64.MarshalSize;
            // Only these two error codes trigger the fallback read; any other failure is returned
            // directly.
            Func<ResultRead, bool> retry = r => r.ErrorCode == AdsErrorCode.DeviceInvalidSize // Not supported on Linux
                                             || r.ErrorCode == AdsErrorCode.DeviceInvalidParam; // Not supported on WinCE
            Func<Task<ResultReadBytes>> func = () => connection.ReadAsync(RouterInfoIndexGroup, RouterIndexOffset, readLength, cancel);
            // The fallback delegate repeats the same read with the same length and token when the
            // retry predicate matches the first result.
            var adsResult = await connection.ReadWithFallbackAsync(RouterInfoIndexGroup, RouterIndexOffset, readLength, retry, func, cancel).ConfigureAwait(false);

            if (adsResult.Succeeded)
            {
                RouterStatusInfo64 data;
                // Any successful length other than the 64-bit size is decoded as the older
                // RouterStatusInfo layout and converted.
                if (adsResult.ReadBytes == RouterStatusInfo64.MarshalSize)
                {
                    // it's fine, cast it directly
                    data = new RouterStatusInfo64(adsResult.Data.Span);
                }

                else
                {
                    data = new RouterStatusInfo64(new RouterStatusInfo(adsResult.Data.Span));
                }
                result = new ResultValue<RouterStatusInfo64>(adsResult.ErrorCode, data);
            }
            else
            {
                // A failed read returns the error code with a null status value.
                result = new ResultValue<RouterStatusInfo64>(adsResult.ErrorCode, null);
            }

            return result;
        }

        internal RouterStatusInfo64 StatusInfo
        {
            get { return _routerStatusInfo; }
        }

        /// <summary>
        /// Gets the result related to the command 
        /// </summary>
        public RouterStatusInfoResult Result
        {
            // A new snapshot is built on each access, so it reflects the command's state at that
            // moment.
            get { return new RouterStatusInfoResult(this); }
        }
    }

    /// <summary>
    /// Copy of one GetRouterInfoCommand outcome: the route target, the command result and the
    /// router figures taken from the status record.
    /// </summary>
    public class RouterStatusInfoResult
    {
        private IRoute _target;
        private CommandResult _processingResult;
        private ulong _overallRouterMemory;
        private ulong _availableRouterMemory;
        private int _registeredPorts;
        private int _registeredDrivers;
        private int _registeredTransports;
        private bool _debugWindow;
        private int _mailboxSize;
        private int _mailboxQueueSize;

        internal RouterStatusInfoResult(GetRouterInfoCommand command)
        {
            _target = command.Target;
            _processingResult = command.ProcessingResult;

            // The figures are copied only when the command succeeded. Otherwise they keep their
            // zero defaults, while the target and command result are still set.
            if (command.ProcessingResult == CommandResult.Success)
            {
                _overallRouterMemory = command.StatusInfo.RouterMemory;
                _availableRouterMemory = command.StatusInfo.AvailableMemory;
                _registeredPorts = command.StatusInfo.RegisteredPorts;
                _registeredDrivers = command.StatusInfo.RegisteredDrivers;
                _registeredTransports = command.StatusInfo.RegisteredTransports;
                _mailboxSize = command.StatusInfo.MailboxSize;
                // The queue size holds the number of mailbox entries in use, not the mailbox
                // capacity.
                _mailboxQueueSize = command.StatusInfo.MailboxUsedEntries;
            }
        }

        /// <summary>
        /// Gets the target of the routerpage. Could be local or remote
        /// </summary>
        public IRoute RouteTarget { get { return _target; } }
        public CommandResult CommandResult { get { return _processingResult; } }
        public ulong OverallRouterMemory { get { return _overallRouterMemory; } }
        public ulong AvailableRouterMemory { get { return _availableRouterMemory; } }
        public int RegisteredAmsPorts { get { return _registeredPorts; } }
        public int RegisteredAmsDrivers { get { return _registeredDrivers; } }
        public int RegisteredAmsTransports { get { return _registeredTransports; } }
        public bool MailDebugging { get { return _debugWindow; } }
        public int MailboxSize { get { return _mailboxSize; } }

        public int MailboxQueueSize { get { return _mailboxQueueSize; } }
    }
}
