/*
 * Reads function licences from the licence server of the local system over ADS and answers the
 * host's licence questions from those answers. ReloadLicensesAsync asks once per function key of
 * the application and swaps in the whole result array under the object's lock; LicenseInfos and
 * the function-level checks read that array. Each read opens a session owned by this service,
 * tries the extended request, and falls back to the older request only when the server reports the
 * service as unsupported; the owned sessions are removed afterwards. Sub-licence checks skip the
 * cached array and query the server synchronously on every call.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using TwinCAT.Ads;
using TwinCAT.Core;
using TwinCAT.Licenses;
using TwinCAT.PlugInFramework;
using TwinCAT.Utilities;

namespace TwinCAT.Services
{
    /// <summary>
    /// Licence provider of the runtime generation: asks the licence server of the local system (AMS
    /// port 30) for each function licence of the <see cref="ApplicationInfoService"/> and keeps the
    /// answers in <see cref="LicenseInfos"/>. A licence the server does not confirm (no server, an
    /// error, a missing or invalid licence) is never valid.
    /// </summary>
    public class LicenseServiceSollavel : SingletonPlugIn<LicenseServiceSollavel>, ILicenseCheck, ISubLicenseCheck, ILicenseLimitations, ILicenseServiceSollavel
    {
        public const string ServiceName = "TwinCAT.LicenseServiceSollavel";
        public static readonly Version ServiceVersion = new Version(1, 0);
        public static readonly Guid ServiceGuid = new Guid("{5C1E57C4-7B7E-4A55-9E0C-1F4C2D6B8A31}");

        /// <summary>AMS port of the licence server.</summary>
        private const int AmsPortLicenseServer = 30;
        /// <summary>Licence check: writes the 16-byte licence id, reads <see cref="ST_TcCheckLicence"/>.</summary>
        private const uint IndexGroupCheck = 0x1010007;
        /// <summary>Extended licence check: writes 32 bytes (licence id at 16), reads <see cref="ST_TcExtCheckLicence"/>.</summary>
        private const uint IndexGroupExtCheck = 0x101001D;

        /// <summary>
        /// Only replaced as a whole under lock (this) and handed out only as copies, so readers
        /// never see a half-filled array. It starts empty and may hold null entries.
        /// </summary>
        private ILicenseInfo[] _licenseInfos = Array.Empty<ILicenseInfo>();

        public LicenseServiceSollavel()
            : base(ServiceName, ServiceGuid, ServiceVersion)
        {
            selfRegistering = true;
        }

        /// <summary>
        /// Resolved anew on each use, so a changed application service is picked up.
        /// </summary>
        private ApplicationInfoService ApplicationInfo => SingletonPlugIn<ApplicationInfoService>.GetInstanceOrThrow();

        /// <summary>
        /// One entry per function licence of the application, in its order; an entry stays null
        /// until the licences are loaded.
        /// </summary>
        public ILicenseInfo[] LicenseInfos
        {
            get
            {
                var keys = ApplicationInfo.FunctionKeys;
                lock (this)
                {
                    // When the number of function keys differs from the cached array, the answers
                    // are dropped for nulls of the new size so that indexes keep matching the
                    // keys. For example, three keys and two cached answers give three nulls until
                    // the next reload.
                    if (_licenseInfos.Length != keys.Count)
                        _licenseInfos = new ILicenseInfo[keys.Count];
                    // A copy is returned so callers cannot change the cache.
                    return (ILicenseInfo[])_licenseInfos.Clone();
                }
            }
        }

        public FunctionLicenseInfo CurrentFunctionLevel
        {
            get
            {
                var app = ApplicationInfo;
                // The application's current level comes first, then the first function key, and
                // null when the application has no keys.
                if (app.CurrentLicenseLevel != null)
                    return app.CurrentLicenseLevel;
                return app.FunctionKeys.Count > 0 ? app.FunctionKeys[0] : null;
            }
        }

        public bool SupportsLicensing => true;

        public string ProductName => ApplicationInfo.ProductName;

        public int ProductId => ApplicationInfo.ProductID;

        public void ReloadLicenses()
        {
            // Blocks the caller until every licence is read, without a way to cancel.
            AsyncHelper.RunSync(() => ReloadLicensesAsync(CancellationToken.None));
        }

        public async Task ReloadLicensesAsync(CancellationToken cancel)
        {
            var keys = ApplicationInfo.FunctionKeys;
            var infos = new ILicenseInfo[keys.Count];
            // Each key is read in turn, and the results are published only after all reads finish,
            // so a cancelled reload leaves the earlier answers in place.
            for (int i = 0; i < keys.Count; i++)
            {
                infos[i] = await readLicenseAsync(keys[i].FunctionLicenseId, keys[i].FunctionName, cancel).ConfigureAwait(false);
            }
            lock (this)
            {
                _licenseInfos = infos;
            }
        }

        /// <summary>
        /// Asks the licence server for one licence; the extended check first, the older one where
        /// the server does not support it. Any other failure gives an invalid licence.
        /// </summary>
        private async Task<LicenseInfo> readLicenseAsync(Guid licenseId, string functionKey, CancellationToken cancel)
        {
            // Fetched before the try, and the session is created with this service as owner, so
            // the finally block can remove whatever this read opened, however it ends.
            AdsSessions sessions = SingletonPlugIn<CommunicationService>.GetInstanceOrThrow().EnsureSessions();
            var address = new AmsAddress(AmsNetId.Local, AmsPortLicenseServer);
            try
            {
                AdsSession session = sessions.CreateSession(address, this);
                AdsConnection connection = session.GetConnectionOrThrow();

                byte[] request = new byte[0x20];
                licenseId.ToByteArray().CopyTo(request, 0x10);
                byte[] extData = new byte[TcExtCheckLicenseMarshaler.MarshalSize];
                var extResult = await connection.ReadWriteAsync(IndexGroupExtCheck, 0, extData, request, cancel).ConfigureAwait(false);

                // The answer is used only when the call succeeded and filled the whole buffer. A
                // short read is passed to failed with the call's error code.
                if (extResult.Succeeded && extResult.ReadBytes == extData.Length)
                {
                    TcExtCheckLicenseMarshaler.Unmarshal(extData, out ST_TcExtCheckLicence ext);
                    return create(licenseId, functionKey, ext.licensValResult, ext.tExpireTime);
                }

                // Only this error code leads to the older request; any other error ends the read
                // without a second request.
                if (extResult.ErrorCode == AdsErrorCode.DeviceServiceNotSupported)
                {
                    byte[] data = new byte[TcCheckLicenseMarshaler.MarshalSize];
                    var result = await connection.ReadWriteAsync(IndexGroupCheck, 0, data, licenseId.ToByteArray(), cancel).ConfigureAwait(false);
                    if (result.Succeeded && result.ReadBytes == data.Length)
                    {
                        TcCheckLicenseMarshaler.Unmarshal(data, out ST_TcCheckLicence check);
                        return create(licenseId, functionKey, check.result, check.tExpireTime);
                    }
                    return failed(licenseId, functionKey, result.ErrorCode);
                }
                return failed(licenseId, functionKey, extResult.ErrorCode);
            }
            catch (OperationCanceledException)
            {
                // Cancellation is passed on, so callers can tell it apart from a failed check; any
                // other exception is logged and becomes an invalid licence.
                throw;
            }
            catch (Exception ex)
            {
                UtilitiesModule.Trace.TraceWarning("License check of '{0}' failed: {1}", functionKey, ex.Message);
                return LicenseInfo.CreateInvalid(licenseId, functionKey);
            }
            finally
            {
                sessions.RemoveOwned(this);
            }
        }

        private static LicenseInfo create(Guid licenseId, string functionKey, uint result, long expireTime)
        {
            // Only the code part of the result counts (severity and other bits are masked out).
            var level = (LicenseLevel)(result & (uint)LicenseLevel.Mask_Code);
            // A positive expiry is read as a UTC Windows file time, and zero or less gives
            // default(DateTimeOffset), the value IsTimeLimited and TryCheckRequiredSubLicense
            // treat as no limit.
            DateTimeOffset expire = expireTime > 0 ? new DateTimeOffset(DateTime.FromFileTimeUtc(expireTime)) : new DateTimeOffset();
            return new LicenseInfo(licenseId, functionKey, level, expire);
        }

        private static LicenseInfo failed(Guid licenseId, string functionKey, AdsErrorCode error)
        {
            UtilitiesModule.Trace.TraceWarning("License server did not confirm '{0}' ({1})", functionKey, error);
            // A missing licence keeps its own level, NotFound, so it stays distinct from other
            // failures, which all give an invalid entry.
            if (error == AdsErrorCode.DeviceLicenseNotFound)
                return new LicenseInfo(licenseId, functionKey, LicenseLevel.NotFound);
            return LicenseInfo.CreateInvalid(licenseId, functionKey);
        }

        private ILicenseInfo? currentInfo()
        {
            // Matches the cached answers to the current function by licence id, skipping entries
            // that are still null. The result is null when there is no current function or no
            // answer for it yet.
            var current = CurrentFunctionLevel;
            if (current == null)
                return null;
            foreach (var info in LicenseInfos)
            {
                if (info != null && info.LicenseID == current.FunctionLicenseId)
                    return info;
            }
            return null;
        }

        private static LicenseType toLicenseType(ILicenseInfo? info)
        {
            // A missing or invalid answer ranks as Unregistered whatever its level; only valid
            // answers are converted.
            if (info == null || !info.IsValid)
                return LicenseType.Unregistered;
            return LicenseLevelConverter.Convert(info.Level);
        }

        public bool IsProductLicensed => toLicenseType(currentInfo()) == LicenseType.ProductLicensed;

        public void EnsureProductLicense()
        {
            // Any type at or above TimeLimitedLicensed in the enum's order passes, since
            // TryCheckRequiredLicense compares with >=.
            EnsureRequiredLicense(LicenseType.TimeLimitedLicensed);
        }

        public void EnsureRequiredLicense(LicenseType minRequired)
        {
            LicenseType current = LicenseType.Unregistered;
            if (!TryCheckRequiredLicense(minRequired, ref current))
            {
                var function = CurrentFunctionLevel;
                // The exception names the current function, or the product name where no function
                // is known.
                throw new LicenseUnregisteredException(function?.FunctionLicenseId ?? Guid.Empty, function?.FunctionName ?? ProductName);
            }
        }

        public bool TryCheckRequiredLicense(LicenseType minRequired, ref LicenseType currentLicense)
        {
            // Reads the cached answers only and asks the server nothing, so before the first
            // reload the result is Unregistered.
            currentLicense = toLicenseType(currentInfo());
            return currentLicense >= minRequired;
        }

        /// <summary>Checks the licence with the given id (a <see cref="Guid"/> or its text).</summary>
        public void CheckRequiredSubLicense(LicenseType minRequired, object productId, string productName, bool useTimeLimit)
        {
            LicenseType current = LicenseType.Unregistered;
            if (!TryCheckRequiredSubLicense(minRequired, productId, productName, useTimeLimit, ref current))
                throw new LicenseUnregisteredException(toLicenseId(productId), productName);
        }

        public bool TryCheckRequiredSubLicense(LicenseType minRequired, object productID, string productName, bool useTimeLimit, ref LicenseType currentLicense)
        {
            Guid licenseId = toLicenseId(productID);
            // Unlike the function checks, this asks the server on every call and blocks until it
            // answers; an unusable productID throws in toLicenseId before any request is sent.
            LicenseInfo info = AsyncHelper.RunSync(() => readLicenseAsync(licenseId, productName, CancellationToken.None));
            currentLicense = toLicenseType(info);
            // With useTimeLimit, an expired Demo licence is lowered to Unregistered. A Demo answer
            // that expired yesterday fails unless minRequired is at most Unregistered.
            if (useTimeLimit && info.Level == LicenseLevel.Demo && info.ExpireTime != default && info.ExpireTime < DateTimeOffset.Now)
                currentLicense = LicenseType.Unregistered;
            return currentLicense >= minRequired;
        }

        private static Guid toLicenseId(object productId)
        {
            // A Guid is used as is, and any other object through its text; null or text that is
            // not a Guid throws InvalidLicenseIdException.
            if (productId is Guid guid)
                return guid;
            if (productId != null && Guid.TryParse(productId.ToString(), out guid))
                return guid;
            throw new InvalidLicenseIdException();
        }

        #region ILicenseLimitations
        /// <summary>
        /// Like the members below, this reads the cached answer of the current function, so it
        /// stays false until licences are loaded.
        /// </summary>
        public bool IsDemoLicensed => currentInfo() is { IsValid: true, Level: LicenseLevel.Demo };

        /// <summary>
        /// An expiry equal to default counts as no time limit.
        /// </summary>
        public bool IsTimeLimited => currentInfo() is { IsValid: true } info && info.ExpireTime != default;

        public DateTimeOffset TimeLimit => currentInfo()?.ExpireTime ?? default;

        /// <summary>
        /// Negative once the limit has passed, and zero where there is no limit.
        /// </summary>
        public TimeSpan EvaluationTime => IsTimeLimited ? TimeLimit - DateTimeOffset.Now : TimeSpan.Zero;

        public bool UseTimeLimit => IsTimeLimited;

        public bool IsTimeOut => IsTimeLimited && TimeLimit < DateTimeOffset.Now;
        #endregion
    }
}
