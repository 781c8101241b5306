/*
 * Checks whether a data store can connect by racing three tasks: the store's Connect call, a
 * 15-second timeout and a poll of the store's status every 100 ms. The first task to finish
 * decides the stage result; the others are then cancelled or left running. While the race runs,
 * status reports from the store are mapped onto this stage through Store_StoreCheckStatusMessage.
 * Afterwards the stage always calls StartNextCheckAsync, which runs the following stages only
 * after Successfull or Warning.
 */
using TwinCAT.Analytics.StorageProvider.Storage;
using TwinCAT.Analytics.StorageProvider.StorageCheck.Helper;
using TwinCAT.Analytics.StorageProvider.StorageCheck.Stores;
using static TwinCAT.Analytics.StorageProvider.Storage.DataStore;

namespace TwinCAT.Analytics.StorageProvider.StorageCheck.Stages.Checks
{
    internal class Connect_Check : CheckStage
    {
        /// <summary>
        /// Timeout in milliseconds: 15000 ms is 15 seconds.
        /// </summary>
        int ConnTimeoutTime = 15000;
        public Connect_Check(StoreCheck storeConnectionCheck) : base(storeConnectionCheck)
        {
            Name = CheckStages.Connect;
        }
        /// <summary>
        /// ConnectToStoreAsync reads Store throughout, so this stage needs the constructor that
        /// supplies a DataStore.
        /// </summary>
        public Connect_Check(StoreCheck storeConnectionCheck, DataStore dataStore) : base(storeConnectionCheck, dataStore)
        {
            Name = CheckStages.Connect;
        }

        /// <summary>
        /// Any exception from the connect attempt becomes an Error status. The finally block makes
        /// sure the following stages are always either run or skipped.
        /// </summary>
        public override async Task StartStageAsync()
        {
            try
            {
                await ConnectToStoreAsync();
            }
            catch (Exception ex)
            {
                SetStatusError(ex.Message);
            }
            finally
            {
                await StartNextCheckAsync();
            } 
        }

        public async Task ConnectToStoreAsync()
        {
            string debugFuncname = "ConnectToStoreAsync[" + StoreCheck.StoreIdentifyer + "]";

            using CancellationTokenSource timeoutCts = new();
            using CancellationTokenSource pollCts = new();

            // Subscribes before Connect starts, so reports raised while connecting already update
            // this stage.
            Store.StoreCheckStatusMessage += Store_StoreCheckStatusMessage;

            Task timeoutTask = Task.Delay(ConnTimeoutTime, timeoutCts.Token);
            // Connect runs on the thread pool and takes no token. Cancelling the other tasks
            // cannot stop it, and it may keep running after the timeout wins.
            Task connectTask = Task.Run(() => Store.Connect(false, StoreCheck.StoreName));
            Task<eStorageStatus?> pollingTask = PollForStatusAsync(pollCts.Token, Store); 

            // Wait for the earliest of either task
            Task completedTask = await Task.WhenAny(pollingTask, timeoutTask, connectTask).ConfigureAwait(false);
            // The result is decided: a retry of the store must not overwrite the stage's status.
            Store.StoreCheckStatusMessage -= Store_StoreCheckStatusMessage;

            // Polling wins
            if (completedTask == pollingTask)
            {
                timeoutCts.Cancel();

                // Polling can only finish first with Connected or WaitingForConnection, because
                // its token is not cancelled until after WhenAny returns.
                eStorageStatus? currentStoreStatus = await pollingTask.ConfigureAwait(false);

                if (currentStoreStatus == eStorageStatus.Connected)
                {
                    Logging.LoggingManager.LogLine(new StorageCheckLog(debugFuncname, "Connection established for -> " + StoreCheck.StoreIdentifyer, Logging.Severity.eSeverity_Emergency));
                    SetStatusSuccessfull("Connection was established!");
                }
                else
                {
                    // Reached when polling saw WaitingForConnection. Two events go out, and the
                    // store's latest message is sent last, so it stays the CurrentStatusMsg.
                    SetStatusFailed("Connection failed!");
                    SetStatusFailed(Store.LatestStorageStatusMessage);
                }
                return;
            }

            // Timeout wins
            else if (completedTask == timeoutTask)
            {
                pollCts.Cancel();

                // Two Timedout events go out, and the fixed text sent last becomes the current
                // message. Timedout also makes StartNextCheckAsync skip the following stages.
                SetStatuTimedOut(Store.LatestStorageStatusMessage);
                Logging.LoggingManager.LogLine(new StorageCheckLog(debugFuncname, "Connection failed for -> " + StoreCheck.StoreIdentifyer + " | Status: Check timed out before status change.", Logging.Severity.eSeverity_Error));            
                SetStatuTimedOut("Connection timed out before status change.");
                return;
            }

            // Else, connectTask wins 
            else
            {
                // Connect has returned, so neither the timeout nor further polling is needed.
                timeoutCts.Cancel();
                pollCts.Cancel();

                // Connect returned, so the store status is read directly. Only Connected counts
                // as success.
                switch (Store.StorageStatus)
                {
                    case eStorageStatus.Connected:

                        Logging.LoggingManager.LogLine(new StorageCheckLog(debugFuncname, "Connection established for -> " + StoreCheck.StoreIdentifyer, Logging.Severity.eSeverity_Emergency));
                        SetStatusSuccessfull("Connection was established!");
                        break;

                    // Connect returned while the store is still waiting for a link. This counts as
                    // a failure, and the fixed text sent last becomes the current message.
                    case eStorageStatus.WaitingForConnection:
                        Logging.LoggingManager.LogLine(new StorageCheckLog(debugFuncname, "Connection failed for -> " + StoreCheck.StoreIdentifyer + " | Status: WaitingForConnection", Logging.Severity.eSeverity_Error));
                        SetStatusFailed(Store.LatestStorageStatusMessage);
                        SetStatusFailed("Connection failed!");
                        break;

                    default:
                        Logging.LoggingManager.LogLine(new StorageCheckLog(debugFuncname, "Connection failed for -> " + StoreCheck.StoreIdentifyer + " | Status: None", Logging.Severity.eSeverity_Error));
                        SetStatusFailed(Store.LatestStorageStatusMessage);
                        SetStatusFailed("Connect finished without target status.");
                        break;
                }

                try
                {
                    // Awaiting the finished task rethrows any exception Connect raised. That
                    // replaces the status chosen in the switch with Error.
                    await connectTask.ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    Logging.LoggingManager.LogLine(new StorageCheckLog(debugFuncname, "Connect from " + StoreCheck.StoreIdentifyer + " threw: " + ex.Message, Logging.Severity.eSeverity_Error));
                    SetStatusError(Store.LatestStorageStatusMessage);
                    SetStatusError("Connection Error: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Returns Connected or WaitingForConnection as soon as the store reaches either one,
        /// checking every 100 ms. Returns null if cancelled first.
        /// </summary>
        private async Task<eStorageStatus?> PollForStatusAsync(CancellationToken token, DataStore store)
        {
            // Example: the store turns Connected 250 ms in. Checks run at about 0, 100, 200 and
            // 300 ms, so the fourth check returns Connected.
            TimeSpan pollInterval = TimeSpan.FromMilliseconds(100);

            switch (store.StorageStatus)
            {
                case eStorageStatus.Connected:
                case eStorageStatus.WaitingForConnection:
                    return store.StorageStatus; // Store was faster than polling

                default:
                    while (!token.IsCancellationRequested)
                    {
                        eStorageStatus currentStoreStatus = store.StorageStatus;
                        if (currentStoreStatus == eStorageStatus.Connected ||
                            currentStoreStatus == eStorageStatus.WaitingForConnection)
                        {
                            return currentStoreStatus;
                        }

                        try
                        {
                            // The token ends the wait early on cancel. The
                            // OperationCanceledException is caught here, so the method returns
                            // null instead of faulting.
                            await Task.Delay(pollInterval, token).ConfigureAwait(false);
                        }
                        catch (OperationCanceledException)
                        {
                            break;
                        }
                    }
                    return null; // No target status found
            }
        }

    }
}
