/*
 * Queries the AMS router of one target system for its status figures and its registered ports.
 * Nothing is cached: every property getter and method opens a session to the target's router port
 * and issues fresh ADS reads. The status record comes from index group 1, and its RegisteredPorts
 * count sizes the port-table read from index group 2. Synchronous members report failure through
 * sentinels, null, empty lists or exceptions. The asynchronous members return ResultValue wrappers
 * carrying the ADS error code. The static helpers take an existing connection, so the ports read
 * can reuse the status read.
 */
using System;
using TwinCAT.Ads;
using TwinCAT.Ads.Internal;
using TwinCAT.PlugInFramework;
using TwinCAT.Router.Native;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using TwinCAT.Services;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace TwinCAT.Router
{
    public class RouterClass
    {
        private const uint RouterInfoIndexGroup = 1;
        private const uint RouterPortsIndexGroup = 2;
        private const uint RouterIndexOffset = 1;

        AmsNetId _netId;

        public RouterClass(AmsNetId netID)
        {
            _netId = netID;
        }

        public AmsNetId TargetSystem
        {
            get { return _netId; }
        }

        /// <summary>
        /// Gets the number of open AMS ports.
        /// </summary>
        /// <remarks>
        /// The TwinCAT System supports up to 'OpenPorts' AMS clients.
        /// </remarks>
        public int OpenPorts
        {
            get 
            {
                // The lock serializes property reads on this instance. Each property still
                // performs its own read, so two properties can reflect different moments.
                lock (this)
                {
                    var _info = this.getRouterStatusInfo();
                    // The status helper returns null when the read fails, and the getter then
                    // reports -1.
                    if (_info != null)
                    {
                        return _info.RegisteredPorts;
                    }
                    return -1;
                }
            }
        }

        /// <summary>
        /// Gets the maximum bytes of memory.
        /// </summary>
        /// <remarks>
        /// The AMS router gets 'MaxMemory' bytes of memory during its initialization. It is the maximum which is available for the storage of AMS messages and the additional data structures.
        /// </remarks>
        public ulong MaxMemory
        {
            get
            {
                lock (this)
                {
                    var _info = this.getRouterStatusInfo();
                    if (_info != null)
                    {
                        return _info.RouterMemory;
                    }
                    // 0 stands for a failed status read here, so it cannot be told apart from a
                    // router reporting no memory.
                    return 0;
                }
            }
        }

        /// <summary>
        /// Gets the bytes of AMS router memory that are currently available.
        /// </summary>
        /// <remarks>
        /// The AMS router memory is checked for the sending of AMS messages, i.e. the size of the sent data is accumulated with 'MemoryAvailable'. Once this variable exceeds 'MaxMemory', an error message is returned to the attempted send task.
        /// </remarks>
        public ulong MemoryAvailable
        {
            get
            {
                lock (this)
                {
                    return this.getRouterStatusInfo().AvailableMemory;
                }
            }
        }
        /// <summary>
        /// Gets the mailbox size.
        /// </summary>
        /// <remarks>
        /// The size of the mailbox set here is the maximum size of the window in which the AMS user in addressed data packages can be retrieved.
        /// </remarks>
        public int MailboxSize
        {
            get
            {
                lock (this)
                {
                    var _info = this.getRouterStatusInfo();
                    if (_info != null)
                    {
                        return _info.MailboxSize;
                    }
                    return -1;
                }
            }
        }
        /// <summary>
        /// Gets how many entries in the mailbox are used.
        /// </summary>
        /// <remarks>
        /// The number of entries in the AMS mailbox currently in use is returned here.
        /// </remarks>
        public int UsedMailboxEntries
        {
            get
            {
                lock (this)
                {
                    var _info = this.getRouterStatusInfo();
                    if (_info != null)
                    {
                        return _info.MailboxUsedEntries;
                    }
                    return -1;
                }
            }
        }

        /// <summary>
        /// Gets a list of open ports
        /// </summary>
        public ReadOnlyCollection<RouterPort> Ports
        {
            get
            {
                // Every access to Ports performs a new status read and port-table read.
                return this.getAmsPorts().AsReadOnly();
            }
        }

        [Obsolete("Use the overload with predicate. Filter object shouldn't be part of the Interface!")]
        public IEnumerable<RouterPort> GetFilteredPorts(Filter<RouterPort> filter)
        {
            // Adapts the Filter into a predicate, so its sets are evaluated once per port.
            return GetFilteredPorts(port => filter.Pass(port));
        }

        public IEnumerable<RouterPort> GetFilteredPorts(Func<RouterPort, bool> predicate)
        {
            var ports = this.getAmsPorts();

            // The ports are read when this method is called. Where is lazy, so the predicate runs
            // only when the caller enumerates the result.
            return ports.Where(predicate);
        }


        /// <summary>
        /// Gets all ports of the target router asynchronously
        /// </summary>
        /// <param name="predicate">provided predicate
        /// to filter the received ports</param>
        /// <param name="cancel"><see cref="CancellationToken"/></param>
        /// <returns>enumerable collection of router ports</returns>
        public async Task<IEnumerable<RouterPort>> GetFilteredPortsAsync(Func<RouterPort, bool> predicate, CancellationToken cancel)
        {
            var result = await GetAmsPortsAsync(cancel).ConfigureAwait(false);
            if (result.Succeeded)
            {
                return result.Value.Where(predicate);
            }
            else
            {
                // On failure the ADS error code is dropped and an empty list is returned, which
                // looks the same as a router with no matching ports.
                return new List<RouterPort>();
            }
        }

        private CommunicationService GetCommunicationService()
        {
            return SingletonPlugIn<CommunicationService>.GetInstanceOrThrow();
        }

        private AdsSessions GetSessions()
        {
            var communicationService = GetCommunicationService();
            return communicationService.EnsureSessions();
        }


        private List<RouterPort> getAmsPorts()
        {
            var ap = GetSessions();
            var ports = new List<RouterPort>();

            // Without a sessions object the target is never contacted and an empty list is
            // returned.
            if (ap != null)
            {
                AmsAddress amsPort = new AmsAddress(TargetSystem, AmsPort.Router);
                using (new OwnedSessionAdder(amsPort, this))
                {
                    ports = RouterClass.getAmsPorts(ap[amsPort].EnsureConnection());
                }
            }
            return ports;
        }

        public async Task<ResultValue<List<RouterPort>>> GetAmsPortsAsync(CancellationToken cancel)
        {
            var ap = GetSessions();
            // This error result is returned unchanged when no sessions object is available.
            var ports = ResultValue<List<RouterPort>>.CreateError(AdsErrorCode.ClientPortNotOpen);

            if (ap != null)
            {
                AmsAddress amsPort = new AmsAddress(TargetSystem, AmsPort.Router);
                using (new OwnedSessionAdder(amsPort, this))
                {
                    ports = await getAmsPortsAsync(ap[amsPort].EnsureConnection(), cancel).ConfigureAwait(false);
                }
            }

            return ports;
        }

        internal static List<RouterPort> getAmsPorts(AdsConnection adsClient)
        {
            var statusInfo = getRouterStatusInfo(adsClient);
            var ports = new List<RouterPort>();
            // A failed status read yields an empty list instead of an exception.
            if (statusInfo != null)
            {
                int portSize = statusInfo.RegisteredPorts;
                int marshaledPortSize = AmsRegisterPortMarshaller.MarshalSize;

                var result = adsClient.ReadAsResult(RouterPortsIndexGroup, RouterIndexOffset, portSize * marshaledPortSize);
                int idx = 0;
                // A failed port-table read throws here before any record is decoded, so no partial
                // list is returned.
                result.ThrowOnError();
                for (int i = 0; i < portSize; i++)
                {
                    AmsRegisterPort portInfo;
                    // Each record is sliced to exactly MarshalSize bytes before it is
                    // unmarshalled, and idx advances by the bytes the unmarshaller reports.
                    idx += AmsRegisterPortMarshaller.Unmarshal(result.Data.Span.Slice(idx, AmsRegisterPortMarshaller.MarshalSize), out portInfo);
                    var routerPort = new RouterPort(portInfo);
                    ports.Add(routerPort);
                }
            }

            return ports;
        }

        internal static async Task<ResultValue<List<RouterPort>>> getAmsPortsAsync(AdsConnection adsClient, CancellationToken cancel)
        {
            ResultValue<List<RouterPort>> result;
            // The status read here is synchronous and blocks before the asynchronous port-table
            // read starts.
            var statusInfo = getRouterStatusInfo(adsClient);
            int portSize = statusInfo.RegisteredPorts;
            int marshaledPortSize = AmsRegisterPortMarshaller.MarshalSize;

            // Request length is the registered-port count times the record size. Example: 3 ports
            // give 3 × MarshalSize bytes.
            var readResult = await adsClient.ReadAsync(RouterPortsIndexGroup, RouterIndexOffset, portSize * marshaledPortSize, cancel).ConfigureAwait(false);
            if (readResult.Succeeded)
            {
                var ports = new List<RouterPort>();
                int idx = 0;
                for (int i = 0; i < portSize; i++)
                {
                    AmsRegisterPort portInfo;
                    idx += AmsRegisterPortMarshaller.Unmarshal(readResult.Data.Span.Slice(idx, AmsRegisterPortMarshaller.MarshalSize), out portInfo);
                    var routerPort = new RouterPort(portInfo);
                    ports.Add(routerPort);
                }
                result = ResultValue<List<RouterPort>>.CreateSuccess(ports);
            }
            else
            {
                // A failed port read carries the read's error code and no list.
                result = ResultValue<List<RouterPort>>.CreateError(readResult.ErrorCode);
            }
            return result;
        }

        private RouterStatusInfo64 getRouterStatusInfo()
        {
            var ap = GetSessions();
            AmsAddress amsPort = new AmsAddress(TargetSystem, AmsPort.Router);
            using (new OwnedSessionAdder(amsPort, this))
            {
                // The session is fetched and connected inside the using scope, and the status read
                // completes before the scope ends.
                return getRouterStatusInfo(ap[amsPort].EnsureConnection());
            }
        }

        private async Task<ResultValue<RouterStatusInfo64>> getRouterStatusInfoAsync(CancellationToken cancel)
        {
            var ap = GetSessions();
            AmsAddress amsPort = new AmsAddress(TargetSystem, AmsPort.Router);
            using (new OwnedSessionAdder(amsPort, this))
            {
                return await getRouterStatusInfoAsync(ap[amsPort].EnsureConnection(), cancel).ConfigureAwait(false);
            }
        }

        internal static RouterStatusInfo64 getRouterStatusInfo(AdsConnection adsClient)
        {
            int readLength = RouterStatusInfo64.MarshalSize;
            RouterStatusInfo64 data;
            bool isX64;


            // Reads the status with the 64-bit record length. When the first attempt fails with
            // DeviceInvalidSize or DeviceInvalidParam, the supplied fallback read is run.
            var adsResult = adsClient.ReadWithFallback(RouterInfoIndexGroup, RouterIndexOffset, readLength,
                (ResultReadBytes r) =>
                    {
                        return r.ErrorCode == AdsErrorCode.DeviceInvalidSize    // Not supported on Linux
                               || r.ErrorCode == AdsErrorCode.DeviceInvalidParam;  // Not supported on WinCE
                    },
                    () => adsClient.ReadAsResult(RouterInfoIndexGroup, RouterIndexOffset, readLength),
                    out isX64);

            // Any read failure becomes null, which the property getters turn into their sentinel
            // values.
            if (!adsResult.Succeeded)
            {
                return null;
            }

            // Two layouts are accepted by returned length. The older RouterStatusInfo record is
            // converted into RouterStatusInfo64, so callers always see the 64-bit form.
            if (adsResult.ReadBytes == RouterStatusInfo64.MarshalSize)
            {
                data = new RouterStatusInfo64(adsResult.Data.Span);
            }

            else if (adsResult.ReadBytes == RouterStatusInfo.MarshalSize)
            {
                data = new RouterStatusInfo64(new RouterStatusInfo(adsResult.Data.Span));
            }
            else
            {
                // A reply of any other length is rejected with NotSupportedException.
                throw new NotSupportedException();
            }

            return data;

        }

        internal static async Task<ResultValue<RouterStatusInfo64>> getRouterStatusInfoAsync(AdsConnection adsClient, CancellationToken cancel)
        {
            var length = RouterStatusInfo64.MarshalSize;
            // Unlike the synchronous reader, this version makes a single read with no fallback on
            // DeviceInvalidSize or DeviceInvalidParam.
            var adsResult = await adsClient.ReadAsync(RouterInfoIndexGroup, RouterIndexOffset, length, cancel).ConfigureAwait(false);
            RouterStatusInfo64 data = null;
            if (adsResult.Succeeded)
            {
                if (adsResult.ReadBytes == RouterStatusInfo64.MarshalSize)
                {
                    data = new RouterStatusInfo64(adsResult.Data.Span);
                }
                else if (adsResult.ReadBytes == RouterStatusInfo.MarshalSize)
                {
                    data = new RouterStatusInfo64(new RouterStatusInfo(adsResult.Data.Span));
                }
                else
                {
                    throw new NotSupportedException();
                }
                return ResultValue<RouterStatusInfo64>.CreateSuccess(data);
            }


            // A failed read is returned as an error result carrying the ADS code instead of null.
            return ResultValue<RouterStatusInfo64>.CreateError(adsResult.ErrorCode);
        }
    }
}
