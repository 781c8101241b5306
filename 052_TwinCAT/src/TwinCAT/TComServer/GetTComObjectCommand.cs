/*
 * Reads the list of TCOM objects from a target over ADS as an asynchronous command, accepting only
 * sessions on the TCComSys port. Execution reads the object count, then all object records in a
 * single read. Each fixed-size record is parsed into a TCOMObjectInfo and stored for Result; a
 * failure sets an error that carries the ADS error code.
 */
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using TwinCAT.Ads;
using TwinCAT.Core;
using TwinCAT.PlugInFramework;
using TwinCAT.Services;
using TwinCAT.TypeSystem;

namespace TwinCAT.TComServer
{
    public class GetTComObjectCommand : AsyncCommand
    {
        /// <summary>
        /// Index group for both reads: offset 0 returns the object count, offset 2 the object
        /// records.
        /// </summary>
        private const uint TComServerIndexGroup = 0x110;

        private readonly ISession _session;
        private List<TCOMObjectInfo> _result;

        public GetTComObjectCommand(ISession session, CommandContext context) : this(session, TimeSpan.FromMilliseconds(5_000), context)
        {
        }

        public GetTComObjectCommand(ISession session, int timeout, CommandContext context) : this(session, TimeSpan.FromMilliseconds(timeout), context)
        {
        }

        /// <summary>
        /// Set from the communication service before any constructor body runs, then replaced by
        /// the timeout argument.
        /// </summary>
        private TimeSpan _scanningTimeout = SingletonPlugIn<CommunicationService>.GetInstanceOrThrow().CommunicationTimeout;
        public GetTComObjectCommand(ISession session, TimeSpan timeout, CommandContext context) : base("GetTComObjectCommand", context)
        {
            var sessionAmsAddress = ((IAdsSession)session).Address;
            // The cast throws if session is not an IAdsSession; a session on any other port gets a
            // SessionException before anything is stored.
            if (sessionAmsAddress.Port != (int)AmsPorts.TCComSys)
                throw new SessionException($" Cannot determine TCOM Objects. Session '{session}' has not the necessary port '{(AmsPort)AmsPorts.TCComSys}, {(int)AmsPorts.TCComSys}'.", session);
            _session = session;
            _scanningTimeout = timeout;
        }

        protected override async Task<bool> OnExecuteAsync(IProgressProvider progress, CancellationToken cancel)
        {
            var result = await getTCOMObjectsAsync(cancel).ConfigureAwait(false);
            if (result.Succeeded)
            {
                var tcomObjects = result.Value;
                SetSucceeded();
                // Result stays null until a successful run.
                _result = tcomObjects.ToList();
            }
            else
            {
                SetError(AdsErrorException.Create($"Couldn't load the TCOM objects from target!", result.ErrorCode));
            }
            return IsSucceeded;
        }
        private async Task<ResultValue<TCOMObjectInfo[]>> getTCOMObjectsAsync(CancellationToken cancel)
        {
            if (_session == null) throw new ErrorException("Sessions not set!");

            var result = await Connection.ReadAsync(TComServerIndexGroup, 0, sizeof(UInt32), cancel).ConfigureAwait(false);
            if (result.Succeeded)
            {
                // The first 4 bytes hold a little-endian object count.
                var count = BinaryPrimitives.ReadUInt32LittleEndian(result.Data.Span);

                // Each record is MarshalSize (176) bytes, so 3 objects request 528 bytes in one
                // read.
                var result2 = await Connection.ReadAsync(TComServerIndexGroup, 2, (int)count * TCOMObjectInfo.MarshalSize, cancel).ConfigureAwait(false);
                if (result2.Succeeded)
                {
                    var encoding = Encoding.UTF8;
                    var tcomObjects = new TCOMObjectInfo[count];
                    var offset = 0;
                    // Records lie back to back: object 0 at offset 0, object 1 at 176, object 2 at
                    // 352.
                    for (int i = 0; i < count; i++)
                    {
                        tcomObjects[i] = new TCOMObjectInfo(result2.Data.Span.Slice(offset, TCOMObjectInfo.MarshalSize), encoding);
                        offset += TCOMObjectInfo.MarshalSize;
                    }
                    // A count of 0 yields an empty array when the second read succeeds.
                    return new ResultValue<TCOMObjectInfo[]>(result2.ErrorCode, tcomObjects);
                }
                else
                    return ResultValue<TCOMObjectInfo[]>.CreateError(result2.ErrorCode);
            }
            return ResultValue<TCOMObjectInfo[]>.CreateError(result.ErrorCode);
        }

        protected override bool OnExecute(IProgressProvider progress)
        {
            // The synchronous path blocks on the async one and cannot be cancelled.
            return AsyncHelper.RunSync(() => OnExecuteAsync(progress, CancellationToken.None));
        }

        private AdsConnection Connection => (AdsConnection)_session.GetConnectionOrThrow();

        /// <summary>
        /// A read-only view of the stored list, or null before a successful run.
        /// </summary>
        public IList<TCOMObjectInfo> Result => this._result?.AsReadOnly();
    }
}
