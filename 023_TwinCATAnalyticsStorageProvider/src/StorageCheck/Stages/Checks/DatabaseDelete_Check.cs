/*
 * Runs the store's delete test on a worker thread and races it against a 10-second timer. The
 * integer returned by CanDelete becomes a status: 0 Successful, 2 Failed, 1 Error. Any other value
 * raises no status from this method. The stage then hands control to the next check on every path.
 */
using TwinCAT.Analytics.StorageProvider.Storage;
using TwinCAT.Analytics.StorageProvider.StorageCheck.Stores;

namespace TwinCAT.Analytics.StorageProvider.StorageCheck.Stages.Checks
{
    internal class DatabaseDelete_Check : CheckStage
    {
        public DatabaseDelete_Check(StoreCheck storeStorageCheck) : base(storeStorageCheck)
        {
            Name = CheckStages.DatabaseDelete;
        }

        public DatabaseDelete_Check(StoreCheck storeStorageCheck, DataStore dataStore) : base(storeStorageCheck, dataStore)
        {
            Name = CheckStages.DatabaseDelete;
        }

        public override async Task StartStageAsync()
        {
            try
            {
                await Task.Run(async () =>
                {
                    CancellationTokenSource cts = new CancellationTokenSource();
                    // Status messages from the store are passed on as this stage's messages until
                    // the handler is removed below.
                    Store.StoreCheckStatusMessage += Store_StoreCheckStatusMessage;
                    Task<int> deleteTask = Task.Run(() => Store.CanDelete(cts.Token));
                    Task timeOutTask = Task.Delay(10_000);
                    // WhenAny returns whichever task ends first, so a 12-second delete reports
                    // Timedout and its result is never read.
                    if (await Task.WhenAny(deleteTask, timeOutTask) == timeOutTask)
                    {
                        // The token goes to CanDelete, and the delete task is not awaited again
                        // after this.
                        cts.Cancel();
                        SetStatuTimedOut("Timeout hit before recieving a result");
                    }
                    else if (deleteTask.Result == 0)
                    {
                        SetStatusSuccessfull("Successfully deleted data from DB");
                    }
                    else
                    {
                        if (deleteTask.Result == 2)
                        {
                            SetStatusFailed("Failed to delete data from the DB");
                        }
                        else if (deleteTask.Result == 1)
                        {
                            SetStatusError("An Error occured while trying to delete from the DB!");
                        }
                    }
                    Store.StoreCheckStatusMessage -= Store_StoreCheckStatusMessage;
                });
            }
            catch (Exception s)
            {
                // If CanDelete throws, reading Result throws an AggregateException, and its
                // message is reported here as Error.
                SetStatusError(s.Message);
            }
            finally
            {
                // Runs after success, timeout or exception: it marks the check inactive, raises
                // ActiveCheckFinished, starts the next check and disposes this stage.
                await StartNextCheckAsync();
            }
        }
    }
}
