/*
 * Deletes one historical recording, identified by its HistoricalID, from the DataStore on a
 * thread-pool task. It checks that the store is connected, finds the matching entry among those
 * returned by Browse, and passes that entry to DeleteHistoricalRecording. It logs the start,
 * success, absence or failure of the delete.
 */
using System;
using System.Linq;
using System.Threading.Tasks;

using TwinCAT.Analytics.StorageProvider.Logger;
using TwinCAT.Analytics.StorageProvider.Storage;

namespace TwinCAT.Analytics.StorageProvider.StorageSlave.SubProcessSlave.Services.Function
{
    class DeleteHistoricalStreamsService
    {
        internal DeleteHistoricalStreamsService(DataStore storage)
        {
            Storage = storage;
        }

        private DataStore Storage { get; }

        public Task Execute(long historicalRecordingID)
        {
            return Task.Run(() =>
            {
                // The connection is checked once, before the lookup. When the store is not
                // connected, nothing is browsed and only a warning is logged.
                if (Storage.StorageStatus == eStorageStatus.Connected)
                {
                    try
                    {
                        //get Recorder
                        var recInfo = Storage.Browse().FirstOrDefault(s => s.HistoricalID == historicalRecordingID);
                        
                        // FirstOrDefault yields null when no browsed entry has this ID, for
                        // example one already deleted. That case is reported as a warning, not an
                        // error.
                        if (recInfo != null)
                        {
                            ASP_Logging.LogStorageInfo($"Starting to delete Historical Data from Recording \"{historicalRecordingID}\".");

                            Storage.DeleteHistoricalRecording(recInfo);

                            ASP_Logging.LogStorageOK($"Delete of Historical Data from Recording \"{historicalRecordingID}\" succeeded.");
                        }
                        else
                        {
                            ASP_Logging.LogStorageWarning($"Could not delete historical Data from Recording with ID {historicalRecordingID}, because it is not available.");
                        }
                    }
                    catch (Exception e)
                    {
                        ASP_Logging.LogStorageError("Delete Service: " + e.Message, e.StackTrace);
                    }
                }
                else
                {
                    ASP_Logging.LogStorageWarning($"Cannot delete historical Recording with ID \"{historicalRecordingID}\", because Process is not connected to Storage.");
                }
            });
        }
    }
}
