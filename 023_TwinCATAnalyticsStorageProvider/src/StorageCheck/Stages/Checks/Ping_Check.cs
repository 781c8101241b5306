/*
 * Pings the database server to test that it can be reached. For Apache IoTDB the address is the
 * Host setting. Every other store type takes the address parsed from the connection string.
 * Settings exceptions are each logged with the store identifier and reported as Fatal, as is any
 * other exception. Ping failure reports Failed. The stage only reports status and does not call
 * StartNextCheckAsync.
 */
using Logging;
using System.Net.NetworkInformation;
using TwinCAT.Analytics.StorageProvider.ASP_Enum;
using TwinCAT.Analytics.StorageProvider.StorageCheck.Helper;
using TwinCAT.Analytics.StorageProvider.StorageCheck.Stores;

namespace TwinCAT.Analytics.StorageProvider.StorageCheck.Stages.Checks
{
    internal class Ping_Check : CheckStage
    {
        public Ping_Check(StoreCheck storeStorageCheck) : base(storeStorageCheck)
        {
            Name = CheckStages.Ping;
        }

        public override async Task StartStageAsync()
        {
            try
            {
                await PingServer();
            }
            catch (Exception s) { SetStatusError(s.Message); }
        }

        private async Task PingServer()
        {
            string funcName = "PingServer";
            try
            {
                // This await returns control to the caller before the blocking Send call runs.
                await Task.Delay(1);
                string address = "";
                if (StoreCheck.CheckSettings.StoreType == eStoreType.Apache_IoTDB)
                {
                    address = StoreCheck.CheckSettings.GetSettingAsString(StorageCheckSettings.SettingsParams.Host);
                }
                else
                {
                    address = StoreCheck.CheckSettings.GetServerAddressFromConnString();
                }
                SetStatusPending("Pinging " + address);

                // A reply with any status other than Success reports Failed, not an error.
                if (PingHost(address) == true)
                {
                    SetStatusSuccessfull("Ping Succeeded");
                }
                else
                {
                    SetStatusFailed("Ping failed");
                }
            }
            catch (EmptySettingsParameterException t)
            {
                LoggingManager.LogLine(new DebugLog(funcName, $"EmptySettingsParameterException thrown for -> {StoreCheck.StoreIdentifyer} | with message: {t.Message}"));
                SetStatusFatal("Empty Parameter Found! " + t.Message);
            }
            catch (MissingSettingsParameterException j)
            {
                LoggingManager.LogLine(new DebugLog(funcName, $"MissingSettingsParameterException thrown for -> {StoreCheck.StoreIdentifyer} | with message: {j.Message}"));
                SetStatusFatal("Missing parameter found!  " + j.Message);
            }
            catch (NullOrWhiteSpaceStringException m)
            {
                LoggingManager.LogLine(new DebugLog(funcName, $"NullOrWhiteSpaceStringException thrown for -> {StoreCheck.StoreIdentifyer} | with message:  {m.Message}"));
                SetStatusFatal("Empty parameter found!  " + m.Message);
            }
            catch (CantParseValueException c)
            {
                LoggingManager.LogLine(new DebugLog(funcName, $"CantParseValueException thrown for -> {StoreCheck.StoreIdentifyer} | with message:  {c.Message}"));
                SetStatusFatal(c.Message);
            }
            catch (Exception s)
            {
                LoggingManager.LogLine(new DebugLog(funcName, $"Exception thrown for -> {StoreCheck.StoreIdentifyer} | with message:  {s.Message}"));
                SetStatusFatal(s.Message);
            }
        }

        /// <summary>
        /// Sends one synchronous ICMP echo and returns true only when the reply status is Success.
        /// </summary>
        public static bool PingHost(string nameOrAddress)
        {
            try
            {
                using (var pinger = new Ping())
                {
                    PingReply reply = pinger.Send(nameOrAddress);
                    return reply.Status == IPStatus.Success;
                }
            }
            catch (PingException)
            {
                // Discard PingExceptions and return false;
                return false;
            }
        }
    }
}
