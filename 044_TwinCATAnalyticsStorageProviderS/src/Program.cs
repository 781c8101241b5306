/*
 * Starts a storage worker process from three command-line arguments: a base name, a communication
 * type and a client directory. It reads provider settings to choose debug and trace logging, or
 * turns both on when reading fails, and logs to a file named from the base name. It then builds a
 * client for the parsed communication type and awaits its run. Any exception that escapes is
 * logged, not rethrown.
 */
using TwinCAT.Analytics.StorageProvider.InternalComm.Helper;
using TwinCAT.Analytics.StorageProvider.StorageSlave.SubProcessSlave;
using TwinCAT.Analytics.StorageProvider.Logger;
using TwinCAT.Analytics.StorageProvider.Settings;
using TwinCAT.Analytics.StorageProvider.Helper.Definitions;
using TwinCAT.IoT.Communication.Stream;
using System.Runtime.InteropServices;
using System.Diagnostics;

namespace TwinCAT.Analytics.StorageProvider.StorageSlave.Host
{
    internal class StorageSlave
    {
        static async Task Main(string[] args)
        {
            try
            {
                // Never changed below, so the client is always run with ping enabled.
                bool bWithPing = true;

                string sBaseName;
                string sCommunicationType;
                string sClientDirName;

                // Fewer than three arguments ends the process before logging is started; arguments
                // after the third are ignored.
                if (args.Length > 2)
                {
                    sBaseName = args[0];
                    sCommunicationType = args[1];
                    sClientDirName = args[2];
                }
                else
                {
                    ASP_Logging.LogStorageInfo("StorageSlave no valid parameter list", "");
                    return;
                }

                ASPConfigSettings_V2 aspSettings = new();
                if (aspSettings.Read())
                {
                    ASP_Logging.Start(ASPDefinitions.sLogFileFolder, aspSettings.ProviderSettings.DebugLog,
                        aspSettings.ProviderSettings.TraceEventLogs, $"Storage_{sBaseName}_Log.log");
                }
                else
                {
                    ASP_Logging.Start(ASPDefinitions.sLogFileFolder, true,
                        true, $"Storage_{sBaseName}_Log.log");
                }

                StorageSlaveClient storageSlaveClient;

                // TryParse takes a case-sensitive member name or any numeric string, so a number
                // outside the defined values also passes.
                if (Enum.TryParse(sCommunicationType, out Enums.CommunicationType type))
                {
                    storageSlaveClient = new StorageSlaveClient(sBaseName, type, sClientDirName, aspSettings.ProviderSettings.DebugLogmode);
                }
                else
                {
                    ASP_Logging.LogStorageError($"Invalid CommunicationType: {sCommunicationType.ToString()}", "", "");
                    return;
                }

                new TcIoTSymbolFactory(ASPDefinitions.TcBaseTypes_tmc, false);

                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    // Raising priority can fail without sufficient rights; the failure is ignored
                    // and the process keeps its default priority.
                    try
                    {
                        Process.GetCurrentProcess().PriorityClass = ProcessPriorityClass.High;
                    }
                    catch
                    {
                    }
                }

                using var cts = new CancellationTokenSource();
                await storageSlaveClient.RunAsync(bWithPing, cts.Token);
            }
            catch (Exception ex)
            {
                // Only the message is logged, without the stack trace.
                ASP_Logging.LogStorageError($"Error in Storage Main: {ex.Message}","","");
            }
        }
    }
}
