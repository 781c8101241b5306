/*
 * Disconnects the store and reports the outcome as status messages: Pending, then Successful or
 * Error. On failure it logs the exception with the store identifier. This stage does not call
 * StartNextCheckAsync.
 */
using Logging;
using TwinCAT.Analytics.StorageProvider.Storage;
using TwinCAT.Analytics.StorageProvider.StorageCheck.Stores;

namespace TwinCAT.Analytics.StorageProvider.StorageCheck.Stages.Checks
{
    internal class Disconnect_Check : CheckStage
    {

        public Disconnect_Check(StoreCheck storeStorageCheck) : base(storeStorageCheck)
        {
            Name = CheckStages.Disconnect;
        }
        public Disconnect_Check(StoreCheck storeStorageCheck, DataStore store) : base(storeStorageCheck, store)
        {
            Name = CheckStages.Disconnect;
        }
        public override async Task StartStageAsync()
        {
            try
            {
                // The debug entry is stamped with local time.
                LoggingManager.LogLine(new DebugLog("StartDisconnectStage", "Starting Disconnect!", DateTime.Now));

                SetStatusPending("Trying to disconnect!");
                await DisconnectStoreAsync();
            }
            catch (Exception s) { SetStatusError(s.Message); }
        }

        private async Task DisconnectStoreAsync()
        {

            // This first await returns control to StartStageAsync's caller, so Disconnect runs as
            // a continuation and not synchronously inside the call.
            await Task.Delay(1);
            try
            {
                Store.Disconnect();
                SetStatusSuccessfull("Successfully disconnected!");
            }
            catch (Exception s)
            {
                LoggingManager.LogLine(new StorageCheckLog("DisconnectStoreAsync", $"Disconnect from {StoreCheck.StoreIdentifyer} threw: {s.Message}", Severity.Error));
                // Two Error messages go out in this order: the store's latest status text, then a
                // fixed summary.
                SetStatusError(Store.LatestStorageStatusMessage);
                SetStatusError("Error while trying to disconnect!");

            }

        }
    }
}
