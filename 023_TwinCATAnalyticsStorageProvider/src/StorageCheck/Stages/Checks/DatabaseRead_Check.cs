/*
 * Tests whether the store can be read, with a 10-second limit. CanRead runs on its own task with a
 * cancellation token, and a 10-second delay runs beside it. The first task to finish decides the
 * status. A timeout cancels the token and reports Timedout. Otherwise the result is mapped: 0
 * Successful, 2 Failed, 1 Error. The next check is always started afterwards.
 */
using TwinCAT.Analytics.StorageProvider.Storage;
using TwinCAT.Analytics.StorageProvider.StorageCheck.Stores;

namespace TwinCAT.Analytics.StorageProvider.StorageCheck.Stages.Checks
{
    internal class DatabaseRead_Check : CheckStage
    {
        public DatabaseRead_Check(StoreCheck storeStorageCheck) : base(storeStorageCheck)
        {
            Name = CheckStages.DatabaseRead;
        }

        public DatabaseRead_Check(StoreCheck storeStorageCheck, DataStore dataStore) : base(storeStorageCheck, dataStore)
        {
            Name = CheckStages.DatabaseRead;
        }

        public override async Task StartStageAsync()
        {
            try
            {
                await Task.Run(async () =>
                {
                    CancellationTokenSource cts = new CancellationTokenSource();
                    // While this handler is attached, the store's own messages are reported under
                    // this stage's name.
                    Store.StoreCheckStatusMessage += Store_StoreCheckStatusMessage;
                    Task<int> readTask = Task.Run(() => Store.CanRead(cts.Token));
                    Task timeOutTask = Task.Delay(10_000);
                    // The timer task is checked by reference, because WhenAny returns the task
                    // that finished first.
                    if (await Task.WhenAny(readTask, timeOutTask) == timeOutTask)
                    {
                        cts.Cancel();
                        SetStatuTimedOut("Timeout hit before recieving a result");
                    }
                    else if (readTask.Result == 0)
                    {
                        SetStatusSuccessfull("Successfully read from DB");
                    }
                    else
                    {
                        // Values other than 0, 1 and 2 match no branch and add no message.
                        if (readTask.Result == 2)
                        {
                            SetStatusFailed("Failed to read from the DB");
                        }
                        else if (readTask.Result == 1)
                        {
                            SetStatusError("An Error occured while reading from the DB!");
                        }
                    }
                    Store.StoreCheckStatusMessage -= Store_StoreCheckStatusMessage;
                });
            }
            catch (Exception s)
            {
                // A faulted CanRead throws when Result is read, and the AggregateException message
                // is shown here.
                SetStatusError(s.Message);
            }
            finally
            {
                // The finally block moves the check sequence on even after an exception or a
                // timeout.
                await StartNextCheckAsync();
            }
        }
    }
}
