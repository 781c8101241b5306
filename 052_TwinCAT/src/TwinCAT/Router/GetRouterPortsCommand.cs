/*
 * Reads the list of AMS ports registered at the router of a target system. The constructor checks
 * that the target can be reached unless Port10000NotActive is set. Execution opens a session to
 * the target's router port and first reads the router status to learn how many ports are
 * registered. It then reads that many fixed-size port records in one block and unmarshals each one
 * into a RouterPort. A failed ADS result is raised as ConnectionException. Otherwise the read-only
 * list is kept in Result. The synchronous path runs the asynchronous one to completion under a
 * timeout-driven cancellation.
 */
using System;
using TwinCAT.Ads;
using TwinCAT.Ads.Internal;
using TwinCAT.Core;
using TwinCAT.Router.Native;
using System.Collections.Generic;
using TwinCAT.Services;
using TwinCAT.Utilities;
using System.Threading;
using System.Threading.Tasks;

namespace TwinCAT.Router
{
    public class GetRouterPortsCommand : RouterCommand
    {
        private const uint RouterPortsIndexGroup = 2;
        private const uint RouterIndexOffset = 1;

        private AmsNetId _target;
        private ResultValue<IList<RouterPort>> _result;
        /// <summary>
        /// This default is replaced in the constructor with the communication service's
        /// GetStateTimeout.
        /// </summary>
        private TimeSpan _timeout = CommunicationService.DefaultShortCommunicationTimeout;

        public GetRouterPortsCommand(AmsNetId netId, RouterCommandContext context)
            : base("GetRouterInfoCommand", context)
        {
            _timeout = this.GetCommunicationService().GetStateTimeout;

            // The reachable-route lookup is skipped when Port10000NotActive is true, so no
            // TargetNotConnectedException is raised in that mode.
            if (!Port10000NotActive)
            {
                var route = base.GetSystemService().LookupReachableRoute(netId);
                if (route == null)
                {
                    throw new TargetNotConnectedException(netId);
                }
            }
            _target = netId;
        }

        public AmsNetId Target
        {
            get { return _target; }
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
            AmsAddress amsPort = new AmsAddress(_target, AmsPort.Router);
            // The session to the target's router port is obtained and used only inside this using
            // scope.
            using (new OwnedSessionAdder(amsPort, this))
            {
                var adsClient = base.GetSessions()[amsPort].EnsureConnection();

                _result = getAmsPorts(adsClient, _timeout);
                // A failed read throws before SetSucceeded, so IsSucceeded is true only after a
                // successful read.
                if (_result.Failed)
                {
                    throw new ConnectionException(amsPort, AdsErrorException.Create(_result.ErrorCode));
                }
                // set succeeded:
                SetSucceeded(true);
            }
            return IsSucceeded;
        }

        protected override async Task<bool> OnExecuteAsync(IProgressProvider progress, CancellationToken cancel)
        {
            var amsAddress = new AmsAddress(_target, AmsPort.Router);
            using (new OwnedSessionAdder(amsAddress, this))
            {
                var adsClient = base.GetSessions()[amsAddress].EnsureConnection();

                // The timeout source and the caller's token are linked, so whichever fires first
                // cancels the port read.
                var timeoutCancellation = new CancellationTokenSource(_timeout);
                var linkedCancellation = CancellationTokenSource.CreateLinkedTokenSource(timeoutCancellation.Token, cancel);

                _result = await getAmsPortsAsync(adsClient, linkedCancellation.Token).ConfigureAwait(false);

                if (_result.Failed)
                {
                    throw new ConnectionException(amsAddress, AdsErrorException.Create(_result.ErrorCode));
                }
            }
            SetSucceeded(true);
            return true;
        }

        internal static ResultValue<IList<RouterPort>> getAmsPorts(AdsConnection connection, TimeSpan timeout)
        {
            var cts = new CancellationTokenSource(timeout);
            // Blocks the calling thread until the asynchronous read finishes or the timeout
            // cancels it.
            return AsyncHelper.RunSync(() => getAmsPortsAsync(connection, cts.Token));
        }

        internal static async Task<ResultValue<IList<RouterPort>>> getAmsPortsAsync(AdsConnection adsClient, CancellationToken cancel)
        {
            var statusInfo = await GetRouterInfoCommand.getRouterStatusInfoAsync(adsClient, cancel).ConfigureAwait(false);
            var ports = new List<RouterPort>();


            var errorCode = statusInfo.ErrorCode;
            // If the status read fails, its error code is returned together with an empty list and
            // no port read is attempted.
            if (errorCode.Succeeded())
            {
                int portSize = statusInfo.Value.RegisteredPorts;
                int marshaledPortSize = AmsRegisterPortMarshaller.MarshalSize;

                // Reads the port table in one request sized from the status. Example: 4 registered
                // ports give a read of 4 × AmsRegisterPortMarshaller.MarshalSize bytes.
                var result = await adsClient.ReadAsync(RouterPortsIndexGroup, RouterIndexOffset, portSize * marshaledPortSize, cancel).ConfigureAwait(false);
                errorCode = result.ErrorCode;
                if (result.Succeeded)
                {
                    int idx = 0;
                    for (int i = 0; i < portSize; i++)
                    {
                        AmsRegisterPort portInfo;
                        // Unmarshal returns the number of bytes it consumed, and idx moves by that
                        // amount to the start of the next record.
                        idx += AmsRegisterPortMarshaller.Unmarshal(result.Data.Span.Slice(idx), out portInfo);
                        var routerPort = new RouterPort(portInfo);
                        ports.Add(routerPort);
                    }
                }
            }
            // The error code is that of the status read or of the port read. On any failure the
            // list is empty.
            return new ResultValue<IList<RouterPort>>(errorCode, ports.AsReadOnly());
        }

        public ResultValue<IList<RouterPort>> Result
        {
            get { return _result; }
        }
    }
}
