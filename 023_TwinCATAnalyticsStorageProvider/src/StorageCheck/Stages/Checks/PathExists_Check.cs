/*
 * Checks that the directory from GetFilePath exists and reports Failed or Successful, logging the
 * path and the store identifier. Directory.Exists returns false for an empty string, so a store
 * that is not file based reports Failed. Any exception becomes Error, and the next check always
 * starts.
 */
using Logging;
using TwinCAT.Analytics.StorageProvider.StorageCheck.Stores;

namespace TwinCAT.Analytics.StorageProvider.StorageCheck.Stages.Checks
{
    internal class PathExists_Check : CheckStage
    {
        public PathExists_Check(StoreCheck storeStorageCheck) : base(storeStorageCheck)
        {
            Name = CheckStages.PathExistance;
        }

        public override async Task StartStageAsync()
        {
            try
            {
                string path = GetFilePath();
                CheckIfPathExists(path);
            }
            catch (Exception s)
            {
                SetStatusError(s.Message);
            }
            finally
            {
                await StartNextCheckAsync();
            }
        }

        public void CheckIfPathExists(string path)
        {
            string methodName = "CheckIfPathExists";
            // The |> <| markers show the exact path in the log, including any leading or trailing
            // spaces.
            LoggingManager.LogLine(new StorageCheckLog(methodName, $"Checking if directory |>{path}<| exists for -> {StoreCheck.StoreIdentifyer}"));
            SetStatusPending("Checking if directory exists");

            if (!Directory.Exists(path))
            {
                SetStatusFailed("Directory not found!");
                // A missing directory writes two log lines: an informational line with the path,
                // then an Error-severity line.
                LoggingManager.LogLine(new StorageCheckLog(methodName, $"Did not found directory |>{path}<| -> {StoreCheck.StoreIdentifyer}"));
                LoggingManager.LogLine(new StorageCheckLog(methodName, $"{StoreCheck.StoreIdentifyer} -> Directory does not exist", Severity.Error));
            }
            else
            {
                SetStatusSuccessfull("Directory found!");
            }
        }
    }
}
