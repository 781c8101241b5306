/*
 * Asks a remote system service for its product version with one 8-byte ADS read. The four
 * little-endian 16-bit fields in the reply are put into a System.Version stored in Result. A
 * failed read sets Result to null and records an ADS error on the command.
 */
namespace TwinCAT.SystemService.Commands
{
    using System;
    using System.Buffers.Binary;
    using System.Threading;
    using System.Threading.Tasks;
    using TwinCAT;
    using TwinCAT.Ads;
    using TwinCAT.Core;

    public class GetProductVersionCommand : RemoteSystemServiceCommand
    {
        /// <summary>
        /// Written only by getProductVersionAsync: a Version when the read succeeds, null when it
        /// fails.
        /// </summary>
        private Version _result;

        public GetProductVersionCommand(AmsNetId netId, SystemServiceContext context) 
            : base(nameof(GetProductVersionCommand), netId, context)
        {
        }

        protected override async Task<bool> OnExecuteAsync(IProgressProvider progress, CancellationToken cancel)
        {
            var svc = GetSystemServiceConnection();
            var timeoutCancel = GetTimeoutCancel(cancel);
            // The caller's token is passed directly to the read.
            var versionResult = await getProductVersionAsync(svc, cancel).ConfigureAwait(false);
            if (versionResult.Succeeded)
            {
                // Success is set from the read result alone; the version itself is kept in
                // _result.
                SetSucceeded(true);
            }
            else
            {
                SetError(AdsErrorException.Create(versionResult.ErrorCode));
            }
            return IsSucceeded;
        }

        private async Task<ResultValue<Version>> getProductVersionAsync(AdsConnection connection, CancellationToken cancel)
        {
            // Called before the read on every attempt.
            GetRoute();
            const int returnLength = 8;

            var result = await connection.ReadAsync(0xA0 /* get system service info */, 0x0, returnLength, cancel).ConfigureAwait(false);
            if (result.Succeeded)
            {
                // struct SystemServiceInfo
                //{
                //	unsigned __int16 build;		offset 0x00
                //	unsigned __int16 revision;	offset 0x02
                //	unsigned __int16 version;	offset 0x04
                //	unsigned __int16 minor;		offset 0x06
                //};

                var build = BinaryPrimitives.ReadUInt16LittleEndian(result.Data.Span.Slice(0, 2));
                // Each field is two bytes at a fixed offset, per the layout above, so a reply
                // shorter than 8 bytes cannot be parsed.
                var revision = BinaryPrimitives.ReadUInt16LittleEndian(result.Data.Span.Slice(2, 2));
                var batchVersion = BinaryPrimitives.ReadUInt16LittleEndian(result.Data.Span.Slice(4, 2));
                var minor = BinaryPrimitives.ReadUInt16LittleEndian(result.Data.Span.Slice(6, 2));

                // The fields go into Version in the order revision, build, minor, version. For
                // example, build 7, revision 3, version 4, minor 1 gives Version 3.7.1.4.
                this._result = new Version(revision, build, minor, batchVersion);
            }
            else
            {
                this._result = null; 
            }
            // Carries the read's error code on both outcomes, with the null value on failure.
            return new ResultValue<Version>(result.ErrorCode, this._result);
        }

        public Version Result => this._result;
    }
}
