/*
 * Lists the historical recordings the store holds, then the records inside each one, and reports
 * the record count per recording alias as a Pending message. It ends with Warning or Successful,
 * or with Error if browsing throws. The next check always starts afterwards.
 */
using TwinCAT.Analytics.StorageProvider.Info;
using TwinCAT.Analytics.StorageProvider.Storage;
using TwinCAT.Analytics.StorageProvider.StorageCheck.Stores;

namespace TwinCAT.Analytics.StorageProvider.StorageCheck.Stages.Checks
{
    internal class LookForExistingData_Check : CheckStage
    {
        public LookForExistingData_Check(StoreCheck storeStorageCheck) : base(storeStorageCheck)
        {
            Name = CheckStages.LookForExistingData;
        }

        public LookForExistingData_Check(StoreCheck storeStorageCheck, DataStore dataStore) : base(storeStorageCheck, dataStore)
        {
            Name = CheckStages.LookForExistingData;
        }

        public override async Task StartStageAsync()
        {
            try
            {
                await BrowseAndWriteDataToFile();
            }
            catch (Exception s) { SetStatusError(s.Message); }
            finally
            {
                await StartNextCheckAsync();
            }
        }

        private async Task BrowseAndWriteDataToFile()
        {
            try
            {
                await Task.Run(() =>
                {
                    SetStatusPending("Browsing RecordInfo");
                    // This holds one inner list per recording, not one entry per record.
                    List<List<RecordInfo>> records = new();
                    List<HistoricalRecordingInfo> historicalDatas = new();
                    // Browse is read to the end before any BrowseRecords call, so the two store
                    // calls never overlap.
                    foreach (HistoricalRecordingInfo item in Store.Browse())
                    {
                        historicalDatas.Add(item);
                    }
                    SetStatusPending("Browsing for RecordInfos in HistoricalRecordInfos");
                    foreach (HistoricalRecordingInfo item in historicalDatas)
                    {
                        List<RecordInfo> tmpInfos = Store.BrowseRecords(item);
                        records.Add(tmpInfos);
                        SetStatusPending($"Found {tmpInfos.Count} records for {item.Alias}");
                    }
                    // The count is of recordings, so two recordings with 0 records each give 2 and
                    // report Successful. Warning appears only when Browse yields nothing.
                    if (records.Count < 1)
                    {
                        SetStatusWarning("No RecordInfo found");
                    }
                    else
                    {
                        // Success is reported with an empty message.
                        SetStatusSuccessfull("");
                    }
                });
            }
            catch (Exception s) { SetStatusError(s.Message); }
        }
    }
}
