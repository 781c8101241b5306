/*
 * Determines the product license level, either once on demand or repeatedly in a background loop,
 * and raises NewLicenseState when the cyclically checked level changes. ValidateLicenseAsync first
 * waits until the local ADS router reports Run or Config, then runs LicenceCheckAsync once and
 * returns the result without storing it in LicenseState. StartCyclicCheckAsync replaces any
 * running loop with a new one that sleeps for the given cycle, calls LicenceCheckAsync and writes
 * LicenseState. LicenceCheckAsync registers the function license once, caches the license service
 * in a field that both paths share, then reloads and retries while the result is still pending.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using TwinCAT.Analytics.StorageProvider.Logger;
using TwinCAT.Ads;
using TwinCAT.Licenses;
using TwinCAT.PlugInFramework;
using TwinCAT.Services;

namespace TwinCAT.Analytics.StorageProvider.Services
{
    internal class CheckLicenseService
    {
        /// <summary>
        /// Created on the first LicenceCheckAsync call and reused by every later check.
        /// </summary>
        private LicenseServiceSollavel licenseService_Sollavel;

        private Task checkTask;
        private CancellationTokenSource cts;
        /// <summary>
        /// Starts at NotFound, so the first cyclic result other than NotFound raises
        /// NewLicenseState.
        /// </summary>
        private LicenseLevel _LicenseState = LicenseLevel.NotFound;

        internal CheckLicenseService()
        {
        }


        public event EventHandler NewLicenseState;

        /// <summary>
        /// Gets the license state.
        /// </summary>
        /// <value>
        /// The license state.
        /// </value>
        public LicenseLevel LicenseState
        {
            get => _LicenseState;
            private set
            {
                // Assigning an unchanged level does nothing, so subscribers hear only real
                // transitions.
                if (_LicenseState != value)
                {
                    _LicenseState = value;
                    OnNewLicenseState();
                }
            }
        }

        /// <summary>
        /// Checks the license asynchronously.
        /// </summary>
        public async Task<LicenseLevel> ValidateLicenseAsync(CancellationToken ct)
        {
            LicenseLevel licenseState = LicenseLevel.Pending;

            ASP_Logging.LogServerDebug("Start LicenseCheck...");
            var state = new StateInfo(AdsState.Idle, 0);

            // Polls once per second until the router is in Run or Config or ct is cancelled. A
            // thrown connect or read error is logged and the loop tries again.
            while (state.AdsState != AdsState.Run && state.AdsState != AdsState.Config && !ct.IsCancellationRequested)
            {
                try
                {
                    using (AdsClient client = new AdsClient())
                    {
                        // Connect(10000) targets AMS port 10000 on the local router.
                        client.Connect(10000);
                        client.TryReadState(out state);
                    }
                }
                catch (Exception ex)
                {
                    ASP_Logging.LogServiceError("TwinCAT Analytics Storage Provider Windows Service Check Router ADSState Failed. " + ex.Message, ex.StackTrace);
                }
                finally
                {
                    // This delay does not take ct, so a cancellation is noticed up to about a
                    // second late.
                    await Task.Delay(1000);
                }
            }

            // Cancellation while waiting for the router returns NotFound without checking the
            // license at all.
            if (ct.IsCancellationRequested)
            {
                return LicenseLevel.NotFound;
            }

            try
            {
                licenseState = await LicenceCheckAsync(ct);
            }
            catch
            {
                // Any exception that escapes the check is reported as LicenseInvalid.
                licenseState = LicenseLevel.LicenseInvalid;
            }

            ASP_Logging.LogServerDebug("LicenseState: " + licenseState.ToString());
            return licenseState;
        }

        public async Task StartCyclicCheckAsync(TimeSpan cycle)
        {
            // Stopping first ensures that only one cyclic loop owns cts and checkTask at a time.
            await StopCyclicCheckAsync();

            cts = new CancellationTokenSource();
            // The loop task is stored, not awaited, so this method returns as soon as the loop has
            // started.
            checkTask = CyclicLicenseCheckAsync(cycle, cts.Token);
        }

        public async Task StopCyclicCheckAsync()
        {
            if ((checkTask != null) && (cts != null))
            {
                cts.Cancel();
                // Awaiting the loop means no further LicenseState update can happen after this
                // method returns.
                await checkTask;
            }
        }

        private Task CyclicLicenseCheckAsync(TimeSpan cycle, CancellationToken stoppingToken)
        {
            return Task.Run(async () =>
            {
                while (!stoppingToken.IsCancellationRequested)
                {
                    try
                    {
                        // The delay comes before the check, so the first cyclic result arrives one
                        // full cycle after start.
                        await Task.Delay(cycle, stoppingToken);
                        var licenseState = await LicenceCheckAsync(stoppingToken);
                        LicenseState = licenseState;
                    }
                    catch (TaskCanceledException)
                    {
                        // TaskCanceledException is thrown when Delay is cancellded
                        // need no error handling here
                    }
                    catch (Exception ex)
                    {
                        ASP_Logging.LogServiceError("LicenseCheck Error: " + ex.Message, ex.StackTrace);
                    }
                }
            });
        }

        private async Task<LicenseLevel> LicenceCheckAsync(CancellationToken ct)
        {
            LicenseLevel license = TwinCAT.Licenses.LicenseLevel.NotFound;

            try
            {
                // Registration happens once. Later calls reuse the cached service and only reload
                // the licenses.
                if (licenseService_Sollavel == null)
                {
                    var licenses = new List<FunctionLicenseInfo>(new FunctionLicenseInfo[] {
                        new FunctionLicenseInfo(new Guid("0070B910-0995-4F44-83BF-D1E141B4D8C3"), "TF3520"),
                    });

                    SingletonPlugIn<ApplicationInfoService>.Instance.SetLicenseLevels(licenses);
                    licenseService_Sollavel = SingletonPlugIn<LicenseServiceSollavel>.Instance;
                }

                await licenseService_Sollavel.ReloadLicensesAsync(ct);

                // retry if not present or not valid
                if ((licenseService_Sollavel.LicenseInfos[0] == null) || (licenseService_Sollavel.LicenseInfos[0].IsValid == false))
                {
                    // The loop runs only while the first entry is missing or Pending. Up to 40
                    // retries at 250 ms each wait about 10 seconds. A result that is present but
                    // invalid for another reason never enters the loop.
                    for (int retryCounter = 0; (licenseService_Sollavel.LicenseInfos[0] == null || licenseService_Sollavel.LicenseInfos[0].Level == LicenseLevel.Pending) && retryCounter < 40; retryCounter++)
                    {
                        if (ct.IsCancellationRequested)
                        {
                            break;
                        }

                        ASP_Logging.LogServerWarning($"Licensecheck pending. {retryCounter} retries.");
                        // A cancellation here throws. The exception is caught by this method's
                        // catch, so the method returns NotFound.
                        await Task.Delay(250, ct);
                        await licenseService_Sollavel.ReloadLicensesAsync(ct);
                    }
                }

                // Only LicenseInfos[0] is read, and a single FunctionLicenseInfo is registered
                // above. A missing or invalid entry leaves the result at NotFound. A valid entry
                // maps to Valid, ValidOem or, for any other level, LicenseInvalid.
                if ((licenseService_Sollavel.LicenseInfos[0] != null) && (licenseService_Sollavel.LicenseInfos[0].IsValid == true))
                {
                    if (licenseService_Sollavel.LicenseInfos[0].Level == TwinCAT.Licenses.LicenseLevel.Valid)
                    {
                        license = TwinCAT.Licenses.LicenseLevel.Valid;
                    }
                    else if (licenseService_Sollavel.LicenseInfos[0].Level == TwinCAT.Licenses.LicenseLevel.ValidOem)
                    {
                        license = TwinCAT.Licenses.LicenseLevel.ValidOem;
                    }
                    else
                    {
                        license = TwinCAT.Licenses.LicenseLevel.LicenseInvalid;
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed, so callers receive NotFound rather than an
                // exception.
                ASP_Logging.LogServiceError("License Check Error: " + ex.Message, ex.StackTrace);
            }

            return license;
        }

        protected void OnNewLicenseState()
        {
            // Copy to a temporary variable to be thread-safe.
            NewLicenseState?.Invoke(this, EventArgs.Empty);
        }
    }
}
