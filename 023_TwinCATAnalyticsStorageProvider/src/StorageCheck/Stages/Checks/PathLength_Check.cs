/*
 * Checks the length of the file path on Windows. A path of 255 characters or more reports Failed.
 * A path of 231 to 254 characters reports Warning. Anything shorter reports Successful. Other
 * platforms always succeed. The next check always starts afterwards.
 */
using System.Runtime.InteropServices;
using TwinCAT.Analytics.StorageProvider.StorageCheck.Stores;

namespace TwinCAT.Analytics.StorageProvider.StorageCheck.Stages.Checks
{
    internal class PathLength_Check : CheckStage
    {
        public PathLength_Check(StoreCheck storeStorageCheck) : base(storeStorageCheck)
        {
            Name = CheckStages.PathLength;
        }

        public override async Task StartStageAsync()
        {
            try
            {
                string path = GetFilePath();
                CheckPathLength(path);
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

        private void CheckPathLength(string path)
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                // Worked example: 240 characters skips this branch, meets the branch below and
                // reports Warning. An empty path (length 0) reports Successful.
                if (path.Length >= 255)
                {
                    SetStatusFailed("Path is to long!(>= 255 characters)");
                    return;
                }
                else if (path.Length > 230)
                {
                    SetStatusWarning("Path is longer than 230 characters. This may cause some problems!");
                    // Each early return prevents the Successful status at the end from also being
                    // sent.
                    return;
                }
            }

            SetStatusSuccessfull("Path length is ok!");
        }
    }
}
