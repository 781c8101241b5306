/*
 * Presents one licensing facade in which every member forwards to a sub-service chosen at call
 * time. Internal inspects the ApplicationInfoService subsystem flags on each access and returns
 * the LicenseServiceSollavel singleton, or throws PlugInException when no flag under MaskSollavel
 * is set, so any member can throw that. Checks and limitations go through direct casts of that
 * sub-service. The product-key and evaluation members first test for ILicenseSetTc2 and throw
 * LicenseException when it is missing. The lifecycle overrides only call the base class.
 */
using System;
using System.ComponentModel.Composition;
using System.Globalization;
using System.Runtime;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using TwinCAT;
using TwinCAT.Ads;
using TwinCAT.Core;
using TwinCAT.PlugInFramework;
using TwinCAT.Utilities;
using TwinCAT.Utilities.Properties;

namespace TwinCAT.Services
{
    public class LicenseService : SingletonPlugIn<LicenseService>, ILicenseCheck, ISubLicenseCheck, ILicenseSetTc2, ILicenseLimitations
    {
        /// <summary>
        /// This name, together with ServiceGuid and ServiceVersion, is handed to the
        /// SingletonPlugIn constructor.
        /// </summary>
        public const string ServiceName = "TwinCAT.LicenseService";

        /// <summary>
        /// Static and writable; reassigning it or ServiceGuid after construction does not reach the
        /// base class, which received the values in the constructor.
        /// </summary>
        public static Version ServiceVersion = new Version(1, 0);
        public static Guid ServiceGuid = new Guid("{9b2aecb2-e85b-4ba7-9b2c-ffc94a159b03}");



        public LicenseService()
            : base(ServiceName, ServiceGuid, ServiceVersion)
        {
            selfRegistering = true;
        }


        /// <summary>
        /// Resolved anew on every access, so each forwarding member repeats the
        /// ApplicationInfoService lookup and the flag test. The test is a bitwise AND, so any
        /// single flag under MaskSollavel selects the sub-service.
        /// </summary>
        public ILicenseCheck Internal
        {
            get
            {
                // Determine which sub-service needs to be called for the given applicatoin environment
                if ((this.ApplicationInfo.TwinCATSubSystem & TwinCATSubSystemType.MaskSollavel) > 0) {
                    return LicenseServiceSollavel.GetInstanceOrThrow();
                }
                else {
                    string message = string.Format(System.Globalization.CultureInfo.CurrentCulture, "PlugIn '{0}' could not be initialized because TwinCAT Subsystem not found!", PlugInName);

                    throw new PlugInException(this, message);
                }
            }
        }

        public override void OnConnection(IServiceContainer componentContainer, ConnectReason connectReason, IProgressProvider progress)
        {
            base.OnConnection(componentContainer, connectReason, progress);
        }

        /// <summary>
        /// GetInstanceOrThrow throws when no ApplicationInfoService instance is available, so
        /// Internal and every member that uses it fail the same way.
        /// </summary>
        private ApplicationInfoService ApplicationInfo
        {
            get { return SingletonPlugIn<ApplicationInfoService>.GetInstanceOrThrow(); }
        }

        public bool SupportsLicensing
        {
            get { return Internal.SupportsLicensing; }
        }

        /// <summary>
        /// Blocking wrapper around the async reload. It passes CancellationToken.None, so the
        /// synchronous call cannot be cancelled and waits until the reload finishes.
        /// </summary>
        public void ReloadLicenses()
        {
            AsyncHelper.RunSync(() => Internal.ReloadLicensesAsync(CancellationToken.None));
        }

        public Task ReloadLicensesAsync(CancellationToken cancel)
        {
            return Internal.ReloadLicensesAsync(cancel);
        }

        public void EnsureRequiredLicense(LicenseType minRequired)
        {
            Internal.EnsureRequiredLicense(minRequired);
        }

        /// <summary>
        /// currentLicense is passed by ref, so the sub-service may write into it; the bool result
        /// comes straight from the sub-service.
        /// </summary>
        public bool TryCheckRequiredLicense(LicenseType minRequired, ref LicenseType currentLicense)
        {
            return Internal.TryCheckRequiredLicense(minRequired, ref currentLicense);
        }


        /// <summary>
        /// This is a direct cast: a sub-service that lacks ISubLicenseCheck makes it throw
        /// InvalidCastException rather than LicenseException.
        /// </summary>
        public void CheckRequiredSubLicense(LicenseType minRequired, Object? productID, string productName, bool useTimeLimit)
        {
            ((ISubLicenseCheck)Internal).CheckRequiredSubLicense(minRequired, productID, productName, useTimeLimit);
        }

        public bool TryCheckRequiredSubLicense(LicenseType minRequired, Object? productID, string productName, bool useTimeLimit, ref LicenseType currentLicense)
        {
            return ((ISubLicenseCheck)Internal).TryCheckRequiredSubLicense(minRequired, productID, productName, useTimeLimit, ref currentLicense);
        }

        public bool IsProductLicensed
        {
            get { return Internal.IsProductLicensed; }
        }

        /// <summary>
        /// Like the other limitation properties through UseTimeLimit and IsTimeOut, this casts
        /// Internal to ILicenseLimitations and fails with InvalidCastException if the sub-service
        /// does not implement it.
        /// </summary>
        public bool IsDemoLicensed
        {
            get { return ((ILicenseLimitations)Internal).IsDemoLicensed; }
        }

        public bool IsTimeLimited
        {
            get { return ((ILicenseLimitations)Internal).IsTimeLimited; }
        }

        public DateTimeOffset TimeLimit
        {
            get { return ((ILicenseLimitations)Internal).TimeLimit; }
        }

        public TimeSpan EvaluationTime
        {
            get { return ((ILicenseLimitations)Internal).EvaluationTime; }
        }

        public bool UseTimeLimit
        {
            get { return ((ILicenseLimitations)Internal).UseTimeLimit; }
        }

        public bool IsTimeOut
        {
            get { return ((ILicenseLimitations)Internal).IsTimeOut; }
        }

        public string ProductName
        {
            get { return Internal.ProductName; }
        }

        public int ProductId
        {
            get { return Internal.ProductId; }
        }

        /// <summary>
        /// The members from here through SetForce32Bit share one guard: the pattern test turns a
        /// missing ILicenseSetTc2 into a LicenseException naming the sub-service type. Internal is
        /// resolved a second time when building that message.
        /// </summary>
        public string ProductKey
        {
            get
            {
                if (Internal is not ILicenseSetTc2 set) {
                    throw new LicenseException(string.Format(System.Globalization.CultureInfo.CurrentCulture, Resources.LicenseSetNotSupported_Message, Internal.GetType().Name));
                }
                return set.ProductKey;
            }
        }

        public bool Force32Bit
        {
            get
            {
                if (Internal is not ILicenseSetTc2 set) {
                    throw new LicenseException(string.Format(System.Globalization.CultureInfo.CurrentCulture, Resources.LicenseSetNotSupported_Message, Internal.GetType().Name));
                }
                return set.Force32Bit;
            }
        }

        /// <summary>
        /// Returns the sub-service's result unchanged; this class adds no validation of the key.
        /// </summary>
        public bool CheckLicenseKey(string licenseKey)
        {
            if (Internal is not ILicenseSetTc2 set) {
                throw new LicenseException(string.Format(System.Globalization.CultureInfo.CurrentCulture, Resources.LicenseSetNotSupported_Message, Internal.GetType().Name));
            }
            return set.CheckLicenseKey(licenseKey);
        }

        public void SetEvaluationTime(TimeSpan evaluationTime)
        {
            if (Internal is not ILicenseSetTc2 set) {
                throw new LicenseException(string.Format(System.Globalization.CultureInfo.CurrentCulture, Resources.LicenseSetNotSupported_Message, Internal.GetType().Name));
            }
            set.SetEvaluationTime(evaluationTime);
        }

        public void SetProductLicense(string productKey)
        {
            if (Internal is not ILicenseSetTc2 set) {
                throw new LicenseException(string.Format(System.Globalization.CultureInfo.CurrentCulture, Resources.LicenseSetNotSupported_Message, Internal.GetType().Name));
            }
            set.SetProductLicense(productKey);
        }

        public void SetUseTimeLimit(bool useTimeLimit)
        {
            if (Internal is not ILicenseSetTc2 set) {
                throw new LicenseException(string.Format(System.Globalization.CultureInfo.CurrentCulture, Resources.LicenseSetNotSupported_Message, Internal.GetType().Name));
            }
            set.SetUseTimeLimit(useTimeLimit);
        }

        public void SetForce32Bit(bool force)
        {
            if (Internal is not ILicenseSetTc2 set) {
                throw new LicenseException(string.Format(System.Globalization.CultureInfo.CurrentCulture, Resources.LicenseSetNotSupported_Message, Internal.GetType().Name));
            }
            set.SetForce32Bit(force);
        }


        // Additional methods
        public void EnsureProductLicense()
        {
            // At least one TimeLimited... license is in place now
            EnsureRequiredLicense(LicenseType.TimeLimitedLicensed);
        }

        /// <summary>
        /// This and the startup overrides below only call the base class and add no behavior.
        /// </summary>
        protected override void OnContainerStartupCompleted(IServiceContainer serviceContainer, PlugInEventArgs e)
        {
            base.OnContainerStartupCompleted(serviceContainer, e);
        }


        public override void OnStartupComplete(IProgressProvider progress)
        {
            base.OnStartupComplete(progress);
        }

        public override void OnStartupCompleted(IProgressProvider progress)
        {
            base.OnStartupCompleted(progress);
        }
    }
}
