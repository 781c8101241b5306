/*
 * Tests whether the configured file folder can be written to by creating a throw-away file in it.
 * The path comes from GetFilePath, which returns an empty string for stores that are not file
 * based. Path.Combine then yields a bare file name, so that test runs in the current working
 * directory. The stage reports Pending, then Successful, Failed or Error, and always starts the
 * next check.
 */
using Logging;
using TwinCAT.Analytics.StorageProvider.StorageCheck.Stores;

namespace TwinCAT.Analytics.StorageProvider.StorageCheck.Stages.Checks
{
    internal class HasWritePermissions_Check : CheckStage
    {
        public HasWritePermissions_Check(StoreCheck storeStorageCheck) : base(storeStorageCheck)
        {
            Name = CheckStages.HasWritePermission;
        }

        public override async Task StartStageAsync()
        {
            try
            {
                string path = GetFilePath();
                CheckForPermissions(path);
            }
            catch (Exception s)
            {
                SetStatusError(s.Message);
            }
            finally
            {
                // Runs on every path, so a crash in the test still advances the sequence.
                await StartNextCheckAsync();
            }
        }

        private void CheckForPermissions(string path)
        {
            string mn = "CheckForPermissions";
            SetStatusPending("Checking for permission in directory");
            if (!HasWritePermission(path))
            {
                SetStatusFailed("Missing access permissions in directory!");
                LoggingManager.LogLine(new StorageCheckLog(mn, $"{StoreCheck.StoreIdentifyer} -> Missing write permissions in provided directory!", Severity.Error));
            }
            else
            {
                SetStatusSuccessfull("Permissions are valid!");
            }
        }

        private bool HasWritePermission(string folderPath)
        {
            try
            {
                // The file gets a random name and DeleteOnClose, so it is removed when the empty
                // using block disposes the stream.
                using (FileStream fs = File.Create(Path.Combine(folderPath, Path.GetRandomFileName()), 1, FileOptions.DeleteOnClose))
                {
                }

                return true;
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
        }
    }
}
