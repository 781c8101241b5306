/*
 * Starts a cleanup worker process. It reads three command-line arguments, then loads provider
 * settings to set up a per-instance log file. It parses the communication type, builds a
 * CleanupSlave_Client and awaits its RunAsync until it returns. Logging is started before the
 * client is built so later failures go to that instance's log.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using TwinCAT.Analytics.StorageProvider.Helper.Definitions;
using static TwinCAT.Analytics.StorageProvider.InternalComm.Helper.Enums;
using TwinCAT.Analytics.StorageProvider.Logger;
using TwinCAT.Analytics.StorageProvider.Settings;
using TwinCAT.Analytics.StorageProvider.StorageSlave.Cleanup;

namespace TwinCAT.Analytics.StorageProvider.Cleanup.Host
{
    internal class Program
    {
        /// <summary>
        /// Entry point; takes instance id, communication type and the internal broker's connection settings (sPipeIdentifier) in that order, and any
        /// extra arguments are ignored. Every failure ends the process quietly after logging.
        /// </summary>
        private static async Task Main(string[] args)
        {
            try
            {
                CleanupSlave_Client slave;

                // Always true here; it is passed straight to RunAsync.
                bool withPing = true;

                string sInstance;
                string sCommunicationType;
                string sPipeIdentifier;
                // At least three arguments are required, so a call with only two falls into the
                // else branch.
                if (args.Length > 2)
                {
                    sInstance = args[0];
                    sCommunicationType = args[1];
                    sPipeIdentifier = args[2];
                }
                else
                {
                    // No valid parameter list 
                    ASP_Logging.LogCleanupSpecificInfo("Cleanup no valid parameter list", Guid.Empty, Guid.Empty);
                    return;
                }

                var asp_slaveSettings = new ASPConfigSettings_V2();
                // If the settings cannot be read, both debug and trace-event logging are forced on
                // instead.
                if (asp_slaveSettings.Read())
                {
                    // Start Logging for Lifetime Check
                    ASP_Logging.Start(ASPDefinitions.sLogFileFolder, asp_slaveSettings.ProviderSettings.DebugLog, asp_slaveSettings.ProviderSettings.TraceEventLogs, "Cleanup_" + sInstance + "_Log.log");
                }
                else
                {
                    // For instance "A1" the log file is named "Cleanup_A1_Log.log".
                    ASP_Logging.Start(ASPDefinitions.sLogFileFolder, true, true, "Cleanup_" + sInstance + "_Log.log");
                }

                // Enum.TryParse matches names case-sensitively by default and also accepts numeric
                // strings, including numbers with no defined member.
                if (Enum.TryParse(sCommunicationType, out CommunicationType communicationType))
                {
                    slave = new CleanupSlave_Client(sInstance, communicationType, sPipeIdentifier, asp_slaveSettings.ProviderSettings.DebugLogmode);
                }
                else
                {
                    // Invalid sCommunicationType
                    Guid hostGuid;

                    // The instance argument doubles as the host GUID when it parses as one;
                    // otherwise Guid.Empty is logged.
                    ASP_Logging.LogCleanupSpecificError("Invalid CommunicationType: " + sCommunicationType.ToString(), Guid.TryParse(sInstance, out hostGuid) ? hostGuid : Guid.Empty, Guid.Empty);
                    return;
                }

                // Set the process priority to High
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    // A failure is swallowed so the worker still runs at its current priority;
                    // other platforms skip the change.
                    try
                    {
                        Process.GetCurrentProcess().PriorityClass = ProcessPriorityClass.High;
                    }
                    catch
                    {
                        // Often fails if not running as Administrator/Elevated
                    }
                }

                // Nothing here ever cancels this source, so RunAsync ends only on its own; the
                // source is disposed afterwards.
                using (var cts = new CancellationTokenSource())
                {
                    await slave.RunAsync(withPing, cts.Token);
                }
            }
            catch (Exception e)
            {
                // Only the exception message is logged, with empty GUIDs, whichever step threw.
                ASP_Logging.LogCleanupSpecificError("Error in Cleanup Main: " + e.Message, Guid.Empty, Guid.Empty);
            }
        }
    }
}
