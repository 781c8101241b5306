/*
 * Describes one license check result (ID, function key, level, expiry) and converts between
 * LicenseLevel and LicenseType in both directions. LicenseInfo objects are built only inside the
 * assembly, either with an explicit level or through CreateInvalid, and are read-only afterwards.
 * IsValid and ToString both derive their output from the stored level.
 */
using System;
using TwinCAT.Licenses;

namespace TwinCAT.Services
{
    internal static class LicenseLevelConverter
    {
        /// <summary>
        /// Several failure levels collapse into Unregistered, so the exact cause is lost.
        /// NoTimeLimit, FutureIssue and any unlisted level throw NotSupportedException rather than
        /// mapping to a type.
        /// </summary>
        internal static LicenseType Convert(LicenseLevel level)
        {
            switch (level)
            {
                case LicenseLevel.Valid:
                  return LicenseType.ProductLicensed;
                case LicenseLevel.Demo:
                    return LicenseType.TimeLimitedLicensed;
                case LicenseLevel.NotFound:
                case LicenseLevel.Expired:
                case LicenseLevel.Exceeded:
                case LicenseLevel.LicenseInvalid:
                case LicenseLevel.InvalidSystemId:
                case LicenseLevel.TimeToLong:
                    return LicenseType.Unregistered;
                case LicenseLevel.NoTimeLimit:
                case LicenseLevel.FutureIssue:
                default:
                    throw new NotSupportedException("Cannot convert LicenseLevel!");
            }
        }
        /// <summary>
        /// This is not an exact inverse. DemoLicensed becomes Demo, which converts back to
        /// TimeLimitedLicensed. Unregistered comes back as NotFound, whatever failure level
        /// produced it.
        /// </summary>
        internal static LicenseLevel Convert(LicenseType type)
        {
            switch (type)
            {
                case LicenseType.Unregistered:
                    return LicenseLevel.NotFound;
                case LicenseType.DemoLicensed:
                case LicenseType.TimeLimitedLicensed:
                    return LicenseLevel.Demo;
                case LicenseType.ProductLicensed:
                    return LicenseLevel.Valid;
                default:
                    throw new NotSupportedException("LicenseType not supported!");
            }
        }
    }
    public class LicenseInfo : ILicenseInfo
    {
        private Guid _licenseId;
        private string _functionKey;
        private LicenseLevel _licenseLevel;
        private DateTimeOffset _expireTime;

        internal LicenseInfo(Guid licenseId, string functionKey, LicenseLevel level)
        {
            _licenseId = licenseId;
            _functionKey = functionKey;
            _licenseLevel = level;
            // With this constructor ExpireTime stays the default DateTimeOffset value. Only the
            // chained constructor replaces it with a real expiry.
            _expireTime = new DateTimeOffset();
        }
        internal LicenseInfo(Guid licenseId, string functionKey, LicenseLevel level, DateTimeOffset expire)
            :this(licenseId, functionKey, level)
        {
            _expireTime = expire;
        }

        /// <summary>
        /// The resulting object always reports IsValid as false and keeps the default expiry.
        /// </summary>
        internal static LicenseInfo CreateInvalid(Guid licenseId, string functionKey)
        {
            return new LicenseInfo(licenseId, functionKey, LicenseLevel.LicenseInvalid);
        }
        public Guid LicenseID
        {
            get { return this._licenseId; }
        }

        public string FunctionKey
        {
            get { return this._functionKey; }
        }

        public bool IsValid
        {
            // Demo counts as valid here, so a time-limited license passes the same check as a full
            // one.
            get { return this._licenseLevel == LicenseLevel.Demo |
                         this._licenseLevel == LicenseLevel.Valid; }
        }

        public LicenseLevel Level
        {
            get { return this._licenseLevel; }
        }
        public DateTimeOffset ExpireTime
        {
            get { return this._expireTime; }
        }

        public override string ToString()
        {
            string res = string.Format(System.Globalization.CultureInfo.CurrentCulture,
                "State: '{0}', FunctionKey: '{1}', LicenseId '{2}'",
                this._licenseLevel, this._functionKey, this._licenseId);
            // Expiry text is appended only for time-related levels. A Demo built without an expiry
            // prints the default date.
            if (this._licenseLevel == LicenseLevel.Demo |
                this._licenseLevel == LicenseLevel.Expired |
                this._licenseLevel == LicenseLevel.FutureIssue |
                this._licenseLevel == LicenseLevel.TimeToLong)
            {
                res += string.Format(System.Globalization.CultureInfo.CurrentCulture,
                ", Expired: '{0}'", this._expireTime.LocalDateTime.ToLongDateString());
            }
            return res;
        }
    }
}
