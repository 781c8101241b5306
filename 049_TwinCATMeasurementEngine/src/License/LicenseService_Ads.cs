/*
 * Queries the TwinCAT license server over ADS for the license state of a configured list of
 * functions, each given by a GUID and a product key. Callers first register functions with
 * SetLicenseLevels. ReloadLicensesAsync then validates them, connects through the lazily created
 * session and connection, asks the server about each function in turn and caches the resulting
 * array, which LicenseInfos hands out as copies. Each request tries the extended check index group
 * first and falls back to the legacy one when the server reports that service as unsupported.
 * Marshaler classes decode the raw replies, and their result words are cut to the low 16 bits.
 */
namespace TwinCAT.Measurement.Engine.License
{
    using System;
    using System.Buffers.Binary;
    using System.Collections.Generic;
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.Threading;
    using System.Threading.Tasks;
    using TwinCAT.Ads;

    /// <summary>
    /// License Service for Ads access
    /// </summary>
    public class LicenseService_Ads : ILicenseService
    {
        /// <summary>
        /// The Session property builds its AmsAddress from this port alone.
        /// </summary>
        private const int AMSPORT_R0_LICENSESERVER = 0x1E;
        // 30
        private const uint ADS_LICENSE_IGRP = 0x1010000;
        /// <summary>
        /// Index group of the legacy check request: the reply is decoded as ST_TcCheckLicence.
        /// </summary>
        private const uint ADS_LICENSE_IGRP_CHECK = 0x1010007;
        /// <summary>
        /// Index group of the extended check request: the reply is decoded as ST_TcExtCheckLicence.
        /// </summary>
        private const uint ADS_LICENSE_IGRP_EXTCHECK = 0x101001D;

        private AdsSession _Session = default;
        private AdsConnection _Connection = default;
        /// <summary>
        /// Functions to check, in the order set by SetLicenseLevels; result arrays use the same
        /// order.
        /// </summary>
        private readonly List<FunctionInfo> _FunctionInfos;
        /// <summary>
        /// Stays null until the first reload finishes, so LicenseInfos knows whether it must load
        /// first.
        /// </summary>
        private LicenseInfo[]? _licenseInfos = default;

        private AdsSession Session
        {
            get
            {
                // The session is created on first access and reused after that.
                if (_Session == null)
                {
                    var targetAddress = new AmsAddress(AMSPORT_R0_LICENSESERVER);
                    var settings = SessionSettings.Default;
                    _Session = new AdsSession(targetAddress, settings);
                }

                return _Session;
            }
        }

        private AdsConnection Connection
        {
            get
            {
                if (_Connection == null)
                {
                    // Connect is called only on the first access; ReloadLicensesAsync reconnects
                    // later through Connection.Session.
                    _Connection = (AdsConnection)Session.Connect();
                }

                return _Connection;
            }
        }

       public IEnumerable<ILicenseInfo> LicenseInfos
        {
            get
            {
                if (_licenseInfos == null)
                {
                    // The first read triggers a blocking reload, so reading this property can
                    // throw the reload's exceptions.
                    this.ReloadLicenses();
                }

                // A copy is returned, so callers cannot replace entries in the cached array.
                return (ILicenseInfo[])_licenseInfos.Clone();
            }
        }


        /// <summary>
        /// Creates instance of this class
        /// </summary>
        public LicenseService_Ads()
            : base()
        {
            _FunctionInfos = new List<FunctionInfo>();
        }

        public void SetLicenseLevels(IEnumerable<IFunctionLicenseInfo> functionLevels)
        {
            // The list is replaced, not extended; infos already loaded stay cached until the next
            // reload.
            _FunctionInfos.Clear();
            foreach (var lic in functionLevels)
            {
                var fi = new FunctionInfo(lic.ProductId, lic.ProductKey);
                _FunctionInfos.Add(fi);
            }
        }

        public void SetLicenseLevels(params IFunctionLicenseInfo[] functionLevels)
            => this.SetLicenseLevels(functionLevels.AsEnumerable());


        public void ReloadLicenses()
        {
            // Blocks the calling thread until the async reload completes.
            AsyncHelper.RunSync(() => ReloadLicensesAsync(CancellationToken.None));
        }

        public async Task ReloadLicensesAsync(CancellationToken cancel)
        {
            // Validation runs before any connection attempt and sits outside the try, so its
            // exception is not wrapped. An empty list fails, as does any entry with an empty GUID
            // or a key such as "TX1000".
            if (!_FunctionInfos.Any()
                || _FunctionInfos.Any(fi => !this.IsValidProductKey(fi.ProductKey) || !this.IsValidLicenseID(fi.ProductId)))
            {
                throw new System.Exception("LicenseInfos for given products are empty or invalid");
            }

            try
            {
                if (Connection == null)
                {
                    throw new System.Exception("License server not found");
                }
                if (!Connection.IsConnected)
                {
                    // Reconnects an existing connection that has dropped, then checks again,
                    // because Connect may return without connecting.
                    Connection.Session.Connect();
                    // if that fails
                    if (!Connection.IsConnected)
                    {
                        throw new System.Exception("License server not found");
                    }
                }

                var statusLic = await ReloadLicensesSingleCallAsync(Connection, cancel).ConfigureAwait(false);
                // The cached array keeps every entry, including those whose request failed; the
                // aggregated error code is not used here.
                _licenseInfos = statusLic.Value;
            }
            catch (Exception ex)
            {
                // Every failure inside the try surfaces as this exception, with the cause as its
                // inner exception.
                throw new Exception("License server error.", ex);
            }
        }

        /// <summary>
        /// Reloads the license information by calling all functions in 
        /// a single call.
        /// </summary>
        private async Task<ResultValue<LicenseInfo[]>> ReloadLicensesSingleCallAsync(IAdsConnection connection, CancellationToken cancel)
        {
            // Create a code status 
            var errorCode = AdsErrorCode.NoError;

            // create the output array
            var ret = new LicenseInfo[_FunctionInfos.Count];
            // Despite the method name, each function gets its own awaited request, sent one after
            // another in list order.
            for (int i = 0; i < _FunctionInfos.Count; i++)
            {
                var fi = _FunctionInfos[i];
                var licenseId = fi.ProductId;
                var functionKey = fi.ProductKey;
                var status = await ReadLicenseInfoAsync(connection, licenseId, functionKey, cancel)
                                      .ConfigureAwait(false);
                // asign the license info
                ret[i] = status.Value;

                // save the first error information
                if (status.Failed && errorCode.Succeeded())
                {
                    // Only the first failure is kept. If entry 1 fails with error A and entry 2
                    // with error B, the result carries A.
                    errorCode = status.ErrorCode;
                }
            }

            return new ResultValue<LicenseInfo[]>(errorCode, ret);
        }

        private async Task<ResultValue<LicenseInfo>> ReadLicenseInfoAsync(IAdsConnection connection, Guid licenseId, string functionKey, CancellationToken cancel)
        {
            // The extended check is always tried first.
            var exInfo = await ReadExtLicenseInfoAsync(connection, licenseId, functionKey, cancel);

            // fallback
            if (exInfo.ErrorCode == AdsErrorCode.DeviceServiceNotSupported)
            {
                // Used only when the server does not support the extended service.
                var lInfo = this.ReadLegacyLicenseInfoAsync(connection, licenseId, functionKey, cancel).Result;
                return lInfo;
            }

            return exInfo;
        }

        private async Task<ResultValue<LicenseInfo>> ReadLegacyLicenseInfoAsync(IAdsConnection connection, Guid licenseId, string functionKey, CancellationToken cancel)
        {
            // The reply must fill the whole legacy structure.
            var sz = System.Runtime.InteropServices.Marshal.SizeOf(typeof(ST_TcCheckLicence));
            var readResult = await connection.ReadWriteAsync(
                  indexGroup: ADS_LICENSE_IGRP_CHECK,
                  indexOffset: 0x0,
                  readLength: sz,
                  writeData: licenseId.ToByteArray(),
                  cancel).ConfigureAwait(false);
            if (readResult.Succeeded)
            {
                if (readResult.ReadBytes == sz)
                {
                    // The data is decoded only when exactly sz bytes came back; shorter or longer
                    // replies give DeviceInvalidSize.
                    return CreateLegacyResult(licenseId, functionKey, readResult.Data.Span);
                }
                else
                {
                    return new ResultValue<LicenseInfo>(
                        AdsErrorCode.DeviceInvalidSize,
                        new LicenseInfo(licenseId, functionKey)
                        );
                }
            }
            else if (readResult.ErrorCode == AdsErrorCode.DeviceLicenseNotFound)
            {
                // A missing license still yields an entry, marked NotFound, next to the error
                // code.
                return new ResultValue<LicenseInfo>(
                    readResult.ErrorCode,
                    new LicenseInfo(licenseId, functionKey, LicenseLevel.NotFound) // license id unavailable
                    );
            }
            else
            {
                // Other errors give a LicenseInfo built only from the GUID and key.
                return new ResultValue<LicenseInfo>(
                       readResult.ErrorCode,
                       new LicenseInfo(licenseId, functionKey));
            }
        }

        private async Task<ResultValue<LicenseInfo>> ReadExtLicenseInfoAsync(IAdsConnection connection, Guid licenseId, string functionKey, CancellationToken cancel)
        {
            // call the readwrite command
            var sz = System.Runtime.InteropServices.Marshal.SizeOf(typeof(ST_TcExtCheckLicence));
            // 32-byte request: bytes 16 to 31 hold the license GUID, and bytes 0 to 15 are left as
            // allocated.
            byte[] request = new byte[0x20];
            licenseId.ToByteArray().CopyTo(request, 0x10); // license ID at position 16ul
            var readResult = await connection.ReadWriteAsync(
                  indexGroup: ADS_LICENSE_IGRP_EXTCHECK,
                  indexOffset: 0x0,
                  readLength: sz,
                  writeData: request,
                  cancel).ConfigureAwait(false);
            if (readResult.Succeeded)
            {
                if (readResult.ReadBytes == sz)
                {
                    // Decoded only when the reply length exactly matches ST_TcExtCheckLicence.
                    return BuildExtendedResult(licenseId, functionKey, readResult.Data.Span);
                }
                else
                {
                    return new ResultValue<LicenseInfo>(
                        AdsErrorCode.DeviceInvalidSize,
                        new LicenseInfo(licenseId, functionKey)
                        );
                }
            }
            else if (readResult.ErrorCode == AdsErrorCode.DeviceLicenseNotFound)
            {
                return new ResultValue<LicenseInfo>(
                    readResult.ErrorCode,
                    new LicenseInfo(licenseId, functionKey, LicenseLevel.NotFound) // license id unavailable
                    );
            }
            else
            {
                return new ResultValue<LicenseInfo>(
                       readResult.ErrorCode,
                       new LicenseInfo(licenseId, functionKey));
            }
        }


        /// <summary>
        /// Builds the license value By looking up the result value from the legacy license structure
        /// </summary>
        /// <param name="licenseId">License key guid</param>
        /// <param name="functionKey">Product key of the function</param>
        /// <param name="readData">Raw data read from the license server</param>
        private static ResultValue<LicenseInfo> CreateLegacyResult(Guid licenseId, string functionKey, ReadOnlySpan<byte> readData)
        {
            // Read data
            var valuesRaw = new ST_TcCheckLicence();
            TcCheckLicenseMarshaler.Unmarshal(readData, out valuesRaw);

            // ulRes contains the license check result -> mask out other states
            var licenseLevel = (LicenseLevel)((uint)valuesRaw.result & 0xFFFF);
            // Keeps the low 16 bits, so a raw value of 0x00030001 becomes 0x0001; the masked value
            // is written back before LicenseInfo is built.
            valuesRaw.result = (uint)licenseLevel;

            return ResultValue<LicenseInfo>.CreateSuccess(new LicenseInfo(valuesRaw, functionKey));
        }

        private static ResultValue<LicenseInfo> BuildExtendedResult(Guid licenseId, string functionKey, ReadOnlySpan<byte> readData)
        {
            var valuesRaw = new ST_TcExtCheckLicence();
            TcExtCheckLicenseMarshaler.Unmarshal(readData, out valuesRaw);    
            // Both result words are masked the same way, to their low 16 bits.
            var licenseLevel = (LicenseLevel)((uint)valuesRaw.licensValResult & 0xFFFF);
            valuesRaw.licensValResult = (uint)licenseLevel;
            var functionLevel = (LicenseLevel)((uint)valuesRaw.targetMatchResult & 0xFFFF);
            valuesRaw.targetMatchResult = (uint)functionLevel;

            return ResultValue<LicenseInfo>.CreateSuccess(new LicenseInfo(valuesRaw, functionKey));
        }

        private bool IsValidLicenseID(Guid functionGuid)
            => functionGuid != Guid.Empty;

        private bool IsValidProductKey(string productKey)
        {
            // Only lengths 6 or 11 pass, for example "TF3650" or "TE1000-0001".
            if (productKey.Length != "TE0000".Length && productKey.Length != "TE0000-0000".Length)
            {
                return false;
            }

            // The prefix check ignores case, so "te" and "tf" also pass.
            if (!productKey.StartsWith("TE", StringComparison.OrdinalIgnoreCase)
                && !productKey.StartsWith("TF", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            // Characters 2 to 5 must be digits or an uppercase 'X'.
            foreach (var c in productKey.Substring(2, 4).ToCharArray())
            {
                if ((c < '0' || c > '9') && (c != 'X'))
                {
                    return false;
                }
            }

            if (productKey.Contains("-"))
            {
                // When a dash is present, the characters at indexes 7 to 10 must also be digits or
                // 'X'; index 6 itself is not checked.
                foreach (var c in productKey.Substring(2 + 5, 4).ToCharArray())
                {
                    if ((c < '0' || c > '9') && (c != 'X'))
                    {
                        return false;
                    }
                }
            }

            return true;
        }
    }
}
