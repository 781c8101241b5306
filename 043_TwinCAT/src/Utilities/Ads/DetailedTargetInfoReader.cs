/*
 * Builds a detailed description of a target over ADS by borrowing or creating a session to its
 * system service port, then reading an XML description, a fingerprint string and a product
 * version. ReadFingerPrint is the entry point: it parses the XML into a DetailedTargetInfo and
 * attaches the fingerprint and version only when those reads succeed. Variable-length data comes
 * in two reads, first a 4-byte little-endian length and then that many bytes. Each helper returns
 * the error code of its last read together with any decoded value.
 */
using System;
using System.Buffers.Binary;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;

using TwinCAT;
using TwinCAT.Ads;
using TwinCAT.PlugInFramework;
using TwinCAT.Services;
using TwinCAT.TypeSystem;

namespace TwinCAT.Utilities.Ads
{
    internal class DetailedTargetInfoReader
    {
        // original implementation of unmanaged function AdsGetTargetInfoQuery()
        internal static AdsErrorCode ReadFingerPrint(AmsNetId netId,
            [NotNullWhen(true)] out DetailedTargetInfo? targetInfo)
        {
            // A null or empty net id is rejected before any session is touched, and both cases
            // raise ArgumentNullException.
            if (netId is null || netId.IsEmpty)
                throw new ArgumentNullException(nameof(netId));

             // Cleared first so the out value stays null unless the XML query succeeds; result is
             // never changed below, so the method always returns NoError and callers must test
             // targetInfo instead.
             targetInfo = null;
            AdsErrorCode result = AdsErrorCode.NoError;
            var remoteAddress = new AmsAddress(netId, AmsPort.SystemService);
            // A fresh object used as an ownership token: the finally block removes only a session
            // added under this key, so a session that already existed for this address stays open
            // for its other users.
            var myDedicatedKey = new object();
            var sessions = ((ICommunicationService)SingletonPlugIn<CommunicationService>.GetInstanceOrThrow()).EnsureSessions();
            try
            {
                AdsConnection? connection;
                AdsSession? session = null;
                if (!sessions.TryGetSession(remoteAddress, out session))
                {
                    sessions.Add(netId, AmsPort.SystemService, myDedicatedKey);
                }
                // Indexing after the optional Add gives one path, whether the session was found or
                // just created.
                session = sessions[remoteAddress];
                connection = session.GetConnectionOrThrow();
                // All reads below run with a timeout of 200 set on the connection; the setter is
                // disposed when the block ends, including on exceptions.
                using (new AdsTimeoutSetter(connection, 200))
                {
                    var xmlResult = getTargetInfoQuery(connection);
                    if (xmlResult.Succeeded)
                    {
                        targetInfo = xmlResult.Value;
                        // Fingerprint and version are read only after the XML query produced a
                        // target info; a failure in either is ignored and leaves that part unset.
                        var fingerPrintResult = getFingerPrint(connection);
                        if (fingerPrintResult.Succeeded)
                        {
                            xmlResult.Value.SetFingerPrint(fingerPrintResult.Value);
                        }

                        var productVersionResult = getProductVersion(connection);
                        if (productVersionResult.Succeeded)
                        {
                            xmlResult.Value.SetTargetVersion(productVersionResult.Value);
                        }
                    }
                }
            }
            finally
            {
                // Runs even when a read throws, so a session created by this call is not left
                // behind.
                sessions.RemoveIfOwned(remoteAddress, myDedicatedKey);
            }

            return result;
        }

        /// <summary>
        /// Reads index group 700 offset 1 twice: first 4 bytes holding a little-endian length, then
        /// that many bytes holding the XML string. For example, a first reply of 00 10 00 00 makes
        /// the second read 4096 bytes. The value is null unless both reads succeed.
        /// </summary>
        private static ResultValue<DetailedTargetInfo?> getTargetInfoQuery(AdsConnection connection)
        {
            DetailedTargetInfo? targetInfo = null;
            var marshaler = StringMarshaler.Default;

            UInt32 cbBuffer;
            cbBuffer = sizeof(UInt32);

            var returnBytes = connection.ReadAsResult(700, 1, (Int32)cbBuffer);
            if (returnBytes.Succeeded)
            {
                cbBuffer = BinaryPrimitives.ReadUInt32LittleEndian(returnBytes.Data.Span);

                returnBytes = connection.ReadAsResult(700, 1, (Int32)cbBuffer);
                if (returnBytes.Succeeded)
                {
                    string xml = String.Empty;
                    marshaler.Unmarshal(returnBytes.Data.Span, out xml);
                    // Parsed as an element fragment; MoveToContent skips non-content nodes such as
                    // whitespace or comments so the DetailedTargetInfo constructor starts on the
                    // first element.
                    XmlReader reader = new XmlTextReader(xml, XmlNodeType.Element, null);
                    reader.MoveToContent();
                    targetInfo = new DetailedTargetInfo(null, reader);
                }

            }
            return new ResultValue<DetailedTargetInfo?>(returnBytes.ErrorCode, targetInfo);
        }

        /// <summary>
        /// Same two-step read as getTargetInfoQuery, awaited with the caller's cancellation token;
        /// ConfigureAwait(false) lets continuations run without the captured context.
        /// </summary>
        private static async Task<ResultValue<DetailedTargetInfo?>> getTargetInfoQueryAsync(AdsConnection connection, CancellationToken cancel)
        {
            DetailedTargetInfo? targetInfo = null;
            var marshaler = StringMarshaler.Default;

            UInt32 cbBuffer;
            cbBuffer = sizeof(UInt32);

            var returnBytes = await connection.ReadAsync(700, 1, (Int32)cbBuffer, cancel).ConfigureAwait(false);
            if (returnBytes.Succeeded)
            {
                cbBuffer = BinaryPrimitives.ReadUInt32LittleEndian(returnBytes.Data.Span);

                returnBytes = await connection.ReadAsync(700, 1, (Int32)cbBuffer, cancel).ConfigureAwait(false);
                if (returnBytes.Succeeded)
                {
                    string xml = String.Empty;
                    marshaler.Unmarshal(returnBytes.Data.Span, out xml);
                    XmlReader reader = new XmlTextReader(xml, XmlNodeType.Element, null);
                    reader.MoveToContent();
                    targetInfo = new DetailedTargetInfo(null, reader);
                }

            }
            return new ResultValue<DetailedTargetInfo?>(returnBytes.ErrorCode, targetInfo);
        }

        /// <summary>
        /// Takes the length from offset 8 of group 700 but the data from offset 1, and returns the
        /// string without parsing it; null unless both reads succeed.
        /// </summary>
        private static ResultValue<string?> getTargetInfoQuerVerb(AdsConnection connection)
        {
            string? xml = null;
            var marshaler = StringMarshaler.Default;

            UInt32 cbBuffer;
            cbBuffer = sizeof(UInt32);

            var returnBytes = connection.ReadAsResult(700, 8, (Int32)cbBuffer);
            if (returnBytes.Succeeded)
            {
                cbBuffer = BinaryPrimitives.ReadUInt32LittleEndian(returnBytes.Data.Span);

                returnBytes = connection.ReadAsResult(700, 1, (Int32)cbBuffer);
                if (returnBytes.Succeeded)
                {
                    marshaler.Unmarshal(returnBytes.Data.Span, out xml);
                }

            }

            return new ResultValue<string?>(returnBytes.ErrorCode, xml);
        }
        /// <summary>
        /// Awaited counterpart of getTargetInfoQuerVerb with the same offsets and the same null
        /// result on a failed read.
        /// </summary>
        private static async Task<ResultValue<string?>> getTargetInfoQueryVerbAsync(AdsConnection connection, CancellationToken cancel)
        {
            string? xml = null;
            var marshaler = StringMarshaler.Default;

            UInt32 cbBuffer;
            cbBuffer = sizeof(UInt32);
            var returnBytes = await connection.ReadAsync(700, 8, (Int32)cbBuffer, cancel).ConfigureAwait(false);
            if (returnBytes.Succeeded)
            {
                cbBuffer = BinaryPrimitives.ReadUInt32LittleEndian(returnBytes.Data.Span);

                returnBytes = await connection.ReadAsync(700, 1, (Int32)cbBuffer, cancel).ConfigureAwait(false);
                if (returnBytes.Succeeded)
                {
                    marshaler.Unmarshal(returnBytes.Data.Span, out xml);
                }

            }
            return new ResultValue<string?>(returnBytes.ErrorCode, xml);
        }

        // original implementation of unmanaged function AdsGetTargetHWFingerPrint()
        private static ResultValue<string?> getFingerPrint(AdsConnection connection)
        {
            // The fingerprint comes from one fixed 129-byte read at group 700 offset 9, with no
            // length prefix.
            const Int32 initialLength = 128 + 1;
            string? fingerPrint = null;

            var marshaler = StringMarshaler.Default;
            var returnBytes = connection.ReadAsResult(700, 9, initialLength);
            if (returnBytes.Succeeded)
            {
                marshaler.Unmarshal(returnBytes.Data.Span, out fingerPrint);
            }


            return new ResultValue<string?>(returnBytes.ErrorCode, fingerPrint);
        }
        private static async Task<ResultValue<string?>> getFingerPrint(AdsConnection connection, CancellationToken cancel)
        {
            const Int32 initialLength = 128 + 1;
            string? fingerPrint = null;
            var marshaler = StringMarshaler.Default;
            var returnBytes = await connection.ReadAsync(700, 9, initialLength, cancel).ConfigureAwait(false);
            if (returnBytes.Succeeded)
            {
                marshaler.Unmarshal(returnBytes.Data.Span, out fingerPrint);
            }

            return new ResultValue<string?>(returnBytes.ErrorCode, fingerPrint);
        }

        /// <summary>
        /// Decodes all four version parts from 8 bytes at group 0xA0 offset 0; the version stays
        /// null if the read fails.
        /// </summary>
        private static async Task<ResultValue<Version?>> getProductVersionAsync(AdsConnection connection, CancellationToken cancel)
        {
            var returnBytes = await connection.ReadAsync(0xA0, 0, 8, cancel).ConfigureAwait(false);
            Version? version = null;
            if (returnBytes.Succeeded)
            {
                UnmarshalProductVersion(returnBytes.Data.Span, out version);
            }
            return new ResultValue<Version?>(returnBytes.ErrorCode, version);

        }

        /// <summary>
        /// Major, minor and build come from ReadDeviceInfo's version, revision and build; only the
        /// info level comes from bytes 4 and 5 of the 8-byte read at group 0xA0. If that read fails
        /// the info level stays 0, the version is still built and NoError is reported.
        /// </summary>
        private static ResultValue<Version?> getProductVersion(AdsConnection connection)
        {
            var deviceInfo = connection.ReadDeviceInfo();

            var product = deviceInfo.Version.Version;
            var serviceLevel = deviceInfo.Version.Revision;
            var buildNumber = deviceInfo.Version.Build;
            UInt16 infoLevel = 0;


            var returnBytes = connection.ReadAsResult(0xA0, 0, 8);
            if (returnBytes.Succeeded)
            {
                infoLevel = BinaryPrimitives.ReadUInt16LittleEndian(returnBytes.Data.Span.Slice(4, 2));
            }

            var version = new Version(product, serviceLevel, buildNumber, infoLevel);
            return new ResultValue<Version?>(AdsErrorCode.NoError, version);
        }

        /// <summary>
        /// Reads four little-endian UInt16 values in the order service level, product, info level,
        /// build, and returns 8. For example, bytes 01 00 03 00 02 00 04 00 give product 3, service
        /// level 1, build 4, info level 2, so Version 3.1.4.2. Data shorter than 8 bytes makes
        /// Slice throw ArgumentOutOfRangeException.
        /// </summary>
        private static int UnmarshalProductVersion(ReadOnlySpan<byte> data, out Version version)
        {
            int byteCount = 0;
            UInt16 serviceLevel = BinaryPrimitives.ReadUInt16LittleEndian(data.Slice(byteCount, sizeof(UInt16)));
            byteCount += sizeof(UInt16);

            UInt16 product = BinaryPrimitives.ReadUInt16LittleEndian(data.Slice(byteCount, sizeof(UInt16)));
            byteCount += sizeof(UInt16);

            UInt16 infolevel = BinaryPrimitives.ReadUInt16LittleEndian(data.Slice(byteCount, sizeof(UInt16)));
            byteCount += sizeof(UInt16);

            UInt16 bulidNumber = BinaryPrimitives.ReadUInt16LittleEndian(data.Slice(byteCount, sizeof(UInt16)));
            byteCount += sizeof(UInt16);
            // The Version constructor takes major, minor, build, revision, so the parts are
            // reordered from their byte order here.
            version = new Version(product, serviceLevel, bulidNumber, infolevel);
            return byteCount;
        }
    }
}
