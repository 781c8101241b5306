/*
 * Tests whether the store accepts a write, with a 10-second limit. CanWrite runs on its own task
 * and takes a cancellation token. A parallel 10-second delay acts as a timeout. When the timer
 * wins, the token is cancelled and Timedout is reported. Otherwise 0 means Successful, 2 Failed
 * and 1 Error. StartNextCheckAsync always runs last.
 */
using TwinCAT.Analytics.StorageProvider.Storage;
using TwinCAT.Analytics.StorageProvider.StorageCheck.Stores;

namespace TwinCAT.Analytics.StorageProvider.StorageCheck.Stages.Checks
{
    internal class DatabaseWrite_Check : CheckStage
    {
        public DatabaseWrite_Check(StoreCheck storeStorageCheck) : base(storeStorageCheck)
        {
            Name = CheckStages.DatabaseWrite;
        }

        public DatabaseWrite_Check(StoreCheck storeStorageCheck, DataStore dataStore) : base(storeStorageCheck, dataStore)
        {
            Name = CheckStages.DatabaseWrite;
        }

        public override async Task StartStageAsync()
        {
            try
            {
                await Task.Run(async () =>
                {
                    CancellationTokenSource cts = new CancellationTokenSource();
                    // The store's status messages are forwarded under the DatabaseWrite flag for
                    // the length of the test.
                    Store.StoreCheckStatusMessage += Store_StoreCheckStatusMessage;
                    Task<int> writeTask = Task.Run(() => Store.CanWrite(cts.Token));
                    Task timeOutTask = Task.Delay(10_000);
                    // For example, a CanWrite that returns 2 after 3 seconds beats the timer and
                    // reports Failed.
                    if (await Task.WhenAny(writeTask, timeOutTask) == timeOutTask)
                    {
                        // Cancelling only signals the token; the write task is not awaited
                        // afterwards.
                        cts.Cancel();
                        SetStatuTimedOut("Timeout hit before recieving a result");
                    }
                    else if (writeTask.Result == 0)
                    {
                        SetStatusSuccessfull("Successfully Written To DB");
                    }
                    else
                    {
                        if (writeTask.Result == 2)
                        {
                            SetStatusFailed("Failed to write to the DB");
                        }
                        else if (writeTask.Result == 1)
                        {
                            SetStatusError("Error while trying to write!");
                        }
                    }
                    Store.StoreCheckStatusMessage -= Store_StoreCheckStatusMessage;
                });
            }
            catch (Exception s)
            {
                // A throwing CanWrite surfaces here as an AggregateException when Result is read.
                SetStatusError(s.Message);
            }
            finally
            {
                await StartNextCheckAsync();
            }
        }

    }
}
