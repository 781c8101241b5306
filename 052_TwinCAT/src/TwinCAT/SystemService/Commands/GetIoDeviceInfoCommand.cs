/*
 * Scans the I/O devices behind an ADS session on the R0_IO port and builds IODevice objects for
 * them. Execution first reads the count and the ids of all devices, optionally narrows them to one
 * requested id, and then fetches type, NetId and name per device. The default path tries one
 * extended device-info read per device and falls back to three single reads. A second path batches
 * the three reads for every device into one sum command. Results are kept in ResultDevices, and
 * each per-device read is bounded by _scanningTimeout.
 */
namespace TwinCAT.SystemService.Commands
{
    using System;
    using System.Buffers.Binary;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using global::TwinCAT;
    using global::TwinCAT.Ads;
    using global::TwinCAT.Ads.SumCommand;
    using global::TwinCAT.Core;
    using global::TwinCAT.IOService;
    using global::TwinCAT.Services;
    using global::TwinCAT.TypeSystem;

    public partial class GetIoDeviceInfoCommand : AsyncCommand
    {
        /// <summary>
        /// Must be an ADS session on the R0_IO port; the constructor rejects any other port.
        /// </summary>
        ISession _session;
        /// <summary>
        /// A value of zero or below means "all devices"; the public two-argument constructor passes
        /// -1.
        /// </summary>
        int _deviceId;
        /// <summary>
        /// Selects the batched sum-read path in GetDeviceInfoAsync when true; no code in this class
        /// sets it, so it stays false.
        /// </summary>
        bool _simple;
        List<IODevice> _resultDevices;

        public GetIoDeviceInfoCommand(ISession session, CommandContext context)
            : this(session, -1, TimeSpan.FromMilliseconds(5000), context)
        { }

        public GetIoDeviceInfoCommand(ISession session, int deviceId, int timeout, CommandContext context)
            : this(session, deviceId, TimeSpan.FromMilliseconds(timeout), context)
        {
        }

        /// <summary>
        /// The initializer runs before every constructor body, so construction needs a registered
        /// CommunicationService even though the constructor then overwrites the value with its
        /// timeout argument.
        /// </summary>
        TimeSpan _scanningTimeout = PlugInFramework.SingletonPlugIn<CommunicationService>.GetInstanceOrThrow().CommunicationTimeout;

        public GetIoDeviceInfoCommand(ISession session, int deviceId, TimeSpan timeout, CommandContext context)
            : base(nameof(GetIoDeviceInfoCommand), context)
        {
            // The cast to IAdsSession throws for other session types before the port check is
            // reached.
            if (((IAdsSession)session).Address.Port != (int)AmsPort.R0_IO)
            {
                throw new SessionException($" Cannot determine device IDs. Session '{session}' has not the necessary port '{AmsPort.R0_IO}, {(int)AmsPort.R0_IO}'.",
                    session);
            }
            this._session = session;
            this._deviceId = deviceId;
            this._scanningTimeout = timeout;
        }

        protected override async Task<bool> OnExecuteAsync(IProgressProvider progress, CancellationToken cancel)
        {
            var devicesResult = await this.getDeviceIdsAsync(cancel).ConfigureAwait(false);
            if (devicesResult.Succeeded)
            {
                var deviceIds = devicesResult.Value;
                // For example, _deviceId 3 with ids {1,3,4} narrows the list to {3}, and with ids
                // {1,4} the command fails with "not found".
                if (_deviceId > 0)
                {
                    if (deviceIds.Contains(_deviceId))
                    {
                        deviceIds = new int[] { _deviceId };
                    }
                    else
                    {
                        SetError(new ErrorException($"Device ID '{_deviceId}' not found!"));
                        return false;
                    }
                }
                var devInfoResult = await GetDeviceInfoAsync(deviceIds, cancel).ConfigureAwait(false);
                // When the info read fails, no error is set here, so IsSucceeded simply stays as
                // it was.
                if (devInfoResult.Succeeded)
                {
                    this._resultDevices = devInfoResult.Value;
                    SetSucceeded();
                }
            }
            else
            {
                SetError(AdsErrorException.Create("Couldn't load devices from target!", devicesResult.ErrorCode));
            }
            return IsSucceeded;
        }

        /// <summary>
        /// Runs the async path to completion on the calling thread with no cancellation.
        /// </summary>
        protected override bool OnExecute(IProgressProvider progress)
            => AsyncHelper.RunSync(()=>OnExecuteAsync(progress, CancellationToken.None));

        private async Task<ResultValue<int[]>> getDeviceIdsAsync(CancellationToken cancel)
        {
            int[] result = null;
            // Room for a 16-bit count and up to 200 16-bit ids, 2 + 400 = 402 bytes.
            const int retLen = 2 + 200 * 2; // number of devices + the array of device ids

            var devIds = await ((AdsConnection)this._session.Connection).ReadAsync(
                indexGroup: 0x5000,
                indexOffset: 1,
                readLength: retLen,
                cancel);

            if (devIds.Succeeded)
            {
                int pos = 0;
                // Layout is a little-endian UInt16 count followed by UInt16 ids. For example, a
                // count of 3 reads ids at byte offsets 2, 4 and 6.
                var count = BinaryPrimitives.ReadUInt16LittleEndian(devIds.Data.Span);

                result = new int[count];

                pos += 2;

                for (int i = 0; i < count; i++)
                {
                    result[i] = BinaryPrimitives.ReadUInt16LittleEndian(devIds.Data.Span.Slice(pos));
                    pos += 2;
                }
                return ResultValue<int[]>.CreateSuccess(result);
            }
            return ResultValue<int[]>.CreateError(devIds.ErrorCode);
        }

        private async Task<ResultValue<List<IODevice>>> GetDeviceInfoAsync(int[] deviceIds, CancellationToken cancel)
        {
            var result = new List<IODevice>();

            if (this._simple)
            {
                //SumCommand
                var size = 3 * deviceIds.Length;
                // The entries come in groups of three per device (type, NetId, name), all in index
                // group 0x5000 plus the device id. For example, device 3 uses group 0x5003 with
                // offsets 7, 5 and 1.
                var entities = new SumDataEntity[size];
                int pos = 0;
                foreach (var deviceId in deviceIds)
                {
                    // Type[Int16]
                    entities[pos++] = new IgIoSumReadEntity((uint)(0x5000 + deviceId), 7, sizeof(short));
                    // NetId [6 bytes] 
                    entities[pos++] = new IgIoSumReadEntity((uint)(0x5000 + deviceId), 5, AmsNetIdMarshaller.MarshalSize);
                    // Name [String(255)] 
                    entities[pos++] = new IgIoSumReadEntity((uint)(0x5000 + deviceId), 1, 255);
                }

                // SumCommandErrorStrategy.Result reports each sub-read's error separately instead
                // of failing the whole call, which allows the per-entry checks below.
                var sum = new SumRead((IAdsConnection)this._session.Connection, entities, SumAccessMode.IndexGroupIndexOffset, SumCommandErrorStrategy.Result);
                var sumResult = await sum.ReadRawAsync(cancel.LinkTimeout(_scanningTimeout).Token).ConfigureAwait(false);
                if (sumResult.Succeeded)
                {
                    var o = sumResult.OverallSucceeded;
                    var errorCode = sumResult.FirstSubError;
                    result = new List<IODevice>();
                    // readIndex moves by three per device in the same order the entities were
                    // built. For example, the second device in the list uses indices 3, 4 and 5.
                    int readIndex = 0;
                    foreach (var id in deviceIds)
                    {
                        // A failed sub-read does not drop the device; its field keeps the default
                        // Unknown, AmsNetId.Empty or an empty string.
                        DeviceType type = DeviceType.Unknown;
                        if (sumResult.SubErrors[readIndex].Succeeded())
                        {
                            var data = sumResult.ReadBlocks[readIndex];
                            type = (DeviceType)BinaryPrimitives.ReadUInt16LittleEndian(data.Span);
                        }
                        readIndex++;
                        AmsNetId netId = AmsNetId.Empty;
                        if (sumResult.SubErrors[readIndex].Succeeded())
                        {
                            var data = sumResult.ReadBlocks[readIndex];
                            AmsNetIdMarshaller.Unmarshal(
                                data.Span, out netId);
                        }
                        readIndex++;
                        string name = string.Empty;
                        if (sumResult.SubErrors[readIndex].Succeeded())
                        {
                            var data = sumResult.ReadBlocks[readIndex];
                            StringMarshaler.Default
                                .Unmarshal(data.Span, out name);
                        }
                        readIndex++;
                        // Boxes are passed as null on this path, because only the extended read
                        // supplies them.
                        var dev = new IODevice(name, id, type, netId, ((AdsSession)this._session).NetId, null);
                        result.Add(dev);
                    }
                    return ResultValue<List<IODevice>>.CreateSuccess(result);
                }
                else
                {
                    return ResultValue<List<IODevice>>.CreateError(sumResult.ErrorCode);
                }
            }
            else
            {
                result = new List<IODevice>();

                // A device is dropped only when both the extended read and the fallback read fail.
                // The list still counts as a success even if it ends up empty.
                foreach (var deviceId in deviceIds)
                {
                    IODevice device = null;
                    //start with the extended infos
                    //so we can get the Box Names for SPSes, too
                    var resultDeviceExt = await this.GetDeviceInfoExtendedAsync(deviceId, cancel).ConfigureAwait(false);
                    if (resultDeviceExt.Succeeded)
                    {
                        device = new IODevice(resultDeviceExt.Value.Name, deviceId, resultDeviceExt.Value.DevType, resultDeviceExt.Value.Address.NetId, ((AdsSession)this._session).NetId, resultDeviceExt.Value.Boxes);
                    }
                    else  //if extende failed we go on the simple way
                    {
                        var resultDevice = await GetDeviceInfoAsync(deviceId, cancel).ConfigureAwait(false);
                        if (resultDevice.Succeeded)
                        {
                            device = resultDevice.Value;
                        }
                    }

                    if (device != null)
                    {
                        result.Add(device);
                    }

                }
                return ResultValue<List<IODevice>>.CreateSuccess(result);
            }
        }

        /// <summary>
        /// Reads type, NetId and name one after another and stops at the first failure, returning
        /// its error code. For example, if the NetId read fails, the name is never read.
        /// </summary>
        private async Task<ResultValue<IODevice>> GetDeviceInfoAsync(int deviceId, CancellationToken cancel)
        {
            var type = await this.GetDeviceTypeAsync(deviceId, cancel).ConfigureAwait(false);

            if (type.Failed)
            {
                return ResultValue<IODevice>.CreateError(type.ErrorCode);
            }
            var netId = await this.GetDeviceNetIdAsync(deviceId, cancel).ConfigureAwait(false);
            if (netId.Failed)
            {
                return ResultValue<IODevice>.CreateError(netId.ErrorCode);
            }
            var name = await this.GetDeviceNameAsync(deviceId, cancel).ConfigureAwait(false);
            if (name.Failed)
            {
                return ResultValue<IODevice>.CreateError(name.ErrorCode);
            }
            return ResultValue<IODevice>.CreateSuccess(new IODevice(name.Value, deviceId, type.Value, netId.Value, Connection.Address.NetId, null));
        }


        private async Task<ResultValue<DevInfoEntry>> GetDeviceInfoExtendedAsync(int deviceId, CancellationToken cancel)
        {
            // Device ids start at 1, so zero or a negative id throws instead of building an
            // invalid index group.
            if (deviceId <= 0)
            {
                throw new ArgumentOutOfRangeException("deviceId");
            }

            // One read returns the DevInfoEntry together with its boxes. IOServiceClass supplies
            // the length and does the parsing.
            var response = await this.Connection.ReadAsync(
                indexGroup: (uint)(IOServiceClass.IOADS_IGR_IODEVICESTATE_BASE + deviceId),
                indexOffset: IOServiceClass.IOADS_IOF_DEVINFO,
                readLength: IOServiceClass.DevInfoReadLength, // DevInfoEntry and its boxes
                cancel: cancel.LinkTimeout(_scanningTimeout).Token).ConfigureAwait(false);
            if (response.Succeeded)
            {
                return ResultValue<DevInfoEntry>.CreateSuccess(IOServiceClass.UnmarshalDeviceInfo(response.Data.Span));
            }
            return ResultValue<DevInfoEntry>.CreateError(response.ErrorCode);
        }

        private async Task<ResultValue<AmsNetId>> GetDeviceNetIdAsync(int deviceId, CancellationToken cancel)
        {
            if (deviceId <= 0)
            {
                throw new ArgumentOutOfRangeException("deviceId");
            }

            var response = await this.Connection.ReadAsync(
                indexGroup: (uint)(0x5000 + deviceId), // device number
                indexOffset: 5,
                readLength: AmsNetIdMarshaller.MarshalSize, // byte[6]
                cancel: cancel.LinkTimeout(_scanningTimeout).Token).ConfigureAwait(false);
            if (response.Succeeded)
            {
                return ResultValue<AmsNetId>.CreateSuccess(new AmsNetId(response.Data.Span));
            }
            return ResultValue<AmsNetId>.CreateError(response.ErrorCode);
        }

        private async Task<ResultValue<DeviceType>> GetDeviceTypeAsync(int deviceId, CancellationToken cancel)
        {
            if (deviceId <= 0)
            {
                throw new ArgumentOutOfRangeException("deviceId");
            }

            var response = await this.Connection.ReadAsync(
                indexGroup: (uint)(0x5000 + deviceId),
                indexOffset: 7,
                readLength: 2,
                cancel: cancel.LinkTimeout(_scanningTimeout).Token).ConfigureAwait(false);
            if (response.Succeeded)
            {
                // The two bytes are read as a signed Int16 here, while the sum-read path reads the
                // same field as UInt16 before the cast to DeviceType.
                return ResultValue<DeviceType>.CreateSuccess((DeviceType)BinaryPrimitives.ReadInt16LittleEndian(response.Data.Span));
            }
            return ResultValue<DeviceType>.CreateError(response.ErrorCode);
        }


        private async Task<ResultValue<string>> GetDeviceNameAsync(int deviceId, CancellationToken cancel)
        {
            if (deviceId <= 0)
            {
                throw new ArgumentOutOfRangeException("deviceId");
            }

           
            string deviceName = null;
            var response = await this.Connection.ReadAsync(
                indexGroup: (uint)(0x5000 + deviceId),
                indexOffset: 0x1,
                readLength: 255, //String(255)
                cancel: cancel.LinkTimeout(_scanningTimeout).Token
                ).ConfigureAwait(false);
            if (response.Succeeded)
            {
                // string
                StringMarshaler.Default.Unmarshal(response.Data.Span, out deviceName);
            }
            // Carries the read's error code on both outcomes; on failure the value is the null
            // deviceName.
            return new ResultValue<string>(response.ErrorCode, deviceName);
        }

        /// <summary>
        /// Throws if the session has no connection, so every single-read helper depends on the
        /// session being connected.
        /// </summary>
        AdsConnection Connection => (AdsConnection)this._session.GetConnectionOrThrow();


        /// <summary>
        /// Null until a run succeeds; after that it holds one entry per device that could be read.
        /// </summary>
        public IList<IODevice> ResultDevices => _resultDevices;

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
        }
    }
}
