/*
 * Runs one step of a storage check and, if it passes, the steps beneath it, reporting each status
 * change as an event. A stage keeps its Status and CurrentStatusMsg through the SetStatus helpers.
 * Each helper logs the change and raises StatusMessageReceived under the owning StoreCheck's ID.
 * StartNextCheckAsync runs FollowingStages one at a time and relays their events through this
 * stage's own event while each runs, so a listener on a top stage hears the whole subtree. If this
 * stage ends in anything but Successfull or Warning, every stage below it is marked Skipped
 * instead of run.
 */
using System.Net.NetworkInformation;
using TwinCAT.Analytics.StorageProvider.Storage;
using TwinCAT.Analytics.StorageProvider.StorageCheck.Helper;
using TwinCAT.Analytics.StorageProvider.StorageCheck.Stores;
using TwinCAT.Analytics.StorageProvider.StorageSlave;
using static TwinCAT.Analytics.StorageProvider.Storage.DataStore;

namespace TwinCAT.Analytics.StorageProvider.StorageCheck.Stages
{
    public class CheckStage
    {
        public List<string> Messages { get; set; } = new List<string>();
        /// <summary>
        /// Leaves StoreCheck and Store unset. StoreCheck must be assigned before any status setter
        /// runs, because SendStatusUpdates reads StoreCheck.ID.
        /// </summary>
        public CheckStage()
        {

        }
        public CheckStage(StoreCheck storeStorageCheck)
        {
            StoreCheck = storeStorageCheck;
        }

        public CheckStage(StoreCheck storeStorageCheck, DataStore dataStore)
        {
            StoreCheck = storeStorageCheck;
            Store = dataStore;
        }

        /// <summary>
        /// Each subclass constructor sets this. It labels every status event and appears in the
        /// skip message sent to following stages.
        /// </summary>
        public CheckStages Name { get; protected set; }
        /// <summary>
        /// Starts as Pending. StartNextCheckAsync reads it after this stage's own work to choose
        /// between running and skipping the following stages.
        /// </summary>
        public StorageCheckStatus Status { get; set; } = StorageCheckStatus.Pending;
        public string CurrentStatusMsg { get; protected set; }
        public DataStore? Store { get; }
        public StoreCheck? StoreCheck { get; protected set; }
        /// <summary>
        /// Child stages that run only after this one passes. Each child may have its own children,
        /// so the stages form a tree.
        /// </summary>
        public List<CheckStage> FollowingStages { get; } = new List<CheckStage>();

        public event EventHandler<StorageCheckStatusMessageEventArgs>? StatusMessageReceived;
        protected void OnStatusMessageReceived(string target, CheckStages targetStage, StorageCheckStatus status, string message)
        {
            StatusMessageReceived?.Invoke(this, new StorageCheckStatusMessageEventArgs(target, targetStage, status, message));
        }
        protected void OnStatusMessageReceived(Guid targetId, CheckStages targetStage, StorageCheckStatus status, string message)
        {
            StatusMessageReceived?.Invoke(this, new StorageCheckStatusMessageEventArgs(targetId, targetStage, status, message));
        }
        /// <summary>
        /// Relays a child's event unchanged and keeps the child as sender, so listeners can tell
        /// which stage reported.
        /// </summary>
        private void SubStage_StatusMessageReceived(object? sender, StorageCheckStatusMessageEventArgs e)
        {
            StatusMessageReceived?.Invoke(sender, e);
        }
        /// <summary>
        /// Maps a DataStore status report onto this stage's status. None, Timedout and any unknown
        /// value leave the status and message as they were.
        /// </summary>
        protected void Store_StoreCheckStatusMessage(object? sender, DataStoreStatusMessageEventArgs e)
        {
            switch (e.Status)
            {
                case DataStoreCheckStatus.None:
                    break;
                case DataStoreCheckStatus.Pending:
                    SetStatusPending(e.Message);
                    break;
                case DataStoreCheckStatus.Successfull:
                    SetStatusSuccessfull(e.Message);
                    break;
                case DataStoreCheckStatus.Failed:
                    SetStatusFailed(e.Message);
                    break;
                case DataStoreCheckStatus.Timedout:
                    break;
                case DataStoreCheckStatus.Error:
                    SetStatusError(e.Message);
                    break;
                default:
                    break;
            }
        }
        /// <summary>
        /// Default for stages without a check of their own. It reports a Warning, which still
        /// counts as a pass, so following stages run. The work runs on the thread pool through
        /// Task.Run.
        /// </summary>
        public virtual async Task StartStageAsync()
        {
            await Task.Run(async () =>
            {
                SetStatusWarning("Check not implemented!");
                await StartNextCheckAsync();
            });
        }
        public async Task StartNextCheckAsync()
        {
            // A leaf stage has nothing to run or skip.
            if (FollowingStages.Count < 1) return;
            if (this.Status == StorageCheckStatus.Successfull || this.Status == StorageCheckStatus.Warning)
            {
                foreach (CheckStage stage in FollowingStages)
                {
                    // This tests this stage's own Status, not the child's. For the stages shown
                    // here, a child's failure skips that child's own followers through its own
                    // StartNextCheckAsync.
                    if (Status == StorageCheckStatus.Error || Status == StorageCheckStatus.Failed || Status == StorageCheckStatus.Fatal) break;

                    // The handler is attached only while the child runs, so it never stays
                    // attached or gets added twice to the same child.
                    stage.StatusMessageReceived += SubStage_StatusMessageReceived;
                    await stage.StartStageAsync();
                    stage.StatusMessageReceived -= SubStage_StatusMessageReceived;
                }
            }
            else
            {
                // Example: this stage Failed, it has children A and B, and B has child C. A, B and
                // C all become Skipped, and each gets its own event.
                SetFollowingChecksSkipped();
            }
        }
        protected void SetFollowingChecksSkipped()
        {
            foreach (CheckStage stage in FollowingStages)
            {
                SetFollowingChecksSkippedRecursive(stage);
            }
        }
        protected void SetFollowingChecksSkippedRecursive(CheckStage stage)
        {
            // Guards against overwriting the calling stage's own failed status if that stage is
            // passed in.
            if (stage != this)
            {
                stage.Status = StorageCheckStatus.Skipped;
                // The event uses the skipped stage as sender and names this stage as the cause.
                // stage.StoreCheck must be set, because its ID is read.
                StatusMessageReceived?.Invoke(stage, new StorageCheckStatusMessageEventArgs(stage.StoreCheck.ID, stage.Name, stage.Status, $"Skipped due to {this.Name} failing"));
            }
            // Recurses through the whole subtree, so grandchildren are skipped even though their
            // parent never ran.
            foreach (CheckStage stage2 in stage.FollowingStages)
            {
                SetFollowingChecksSkippedRecursive(stage2);
            }
        }
        /// <summary>
        /// Returns the FolderPath setting and sets Pending first. On any caught exception it sets
        /// the stage to Error and returns string.Empty, so callers must treat an empty result as
        /// failure and check Status.
        /// </summary>
        public string GetFilePath()
        {
            string funcName = nameof(GetFilePath);
            try
            {
                SetStatusPending("Looking for path in settings");
                return StoreCheck.CheckSettings.GetSettingAsString(StorageCheckSettings.SettingsParams.FolderPath);
            }
            catch (EmptySettingsParameterException ex)
            {
                Logging.LoggingManager.LogLine(new DebugLog(funcName, "EmptySettingsParameterException thrown for -> " + StoreCheck.StoreIdentifyer + " | with message: " + ex.Message));
                SetStatusError("Empty Parameter Found! " + ex.Message);
                return string.Empty;
            }
            catch (MissingSettingsParameterException ex)
            {
                Logging.LoggingManager.LogLine(new DebugLog(funcName, "MissingSettingsParameterException thrown for -> " + StoreCheck.StoreIdentifyer + " | with message: " + ex.Message));
                SetStatusError("Missing parameter found!  " + ex.Message);
                return string.Empty;
            }
            catch (NullOrWhiteSpaceStringException ex)
            {
                Logging.LoggingManager.LogLine(new DebugLog(funcName, "NullOrWhiteSpaceStringException thrown for -> " + StoreCheck.StoreIdentifyer + " | with message:  " + ex.Message));
                SetStatusError("Empty parameter found!  " + ex.Message);
                return string.Empty;
            }
            catch (CantParseValueException ex)
            {
                Logging.LoggingManager.LogLine(new DebugLog(funcName, "CantParseValueException thrown for -> " + StoreCheck.StoreIdentifyer + " | with message:  " + ex.Message));
                // A null exception message becomes an empty status text.
                SetStatusError(ex.Message ?? "");
                return string.Empty;
            }
            catch (Exception ex)
            {
                // Catches everything the specific handlers above do not, so each such failure is
                // logged and reported the same way.
                Logging.LoggingManager.LogLine(new DebugLog(funcName, "Exception thrown for -> " + StoreCheck.StoreIdentifyer + " | with message:  " + ex.Message));
                SetStatusError(ex.Message);
                return string.Empty;
            }
        }

        /// <summary>
        /// Each setter writes Status and CurrentStatusMsg before SendStatusUpdates, because the
        /// event is built from those two properties.
        /// </summary>
        protected void SetStatusFailed(string msg)
        {
            Status = StorageCheckStatus.Failed;
            CurrentStatusMsg = msg;
            SendStatusUpdates();
        }
        protected void SetStatusError(string msg)
        {
            Status = StorageCheckStatus.Error;
            CurrentStatusMsg = msg;
            SendStatusUpdates();
        }
        protected void SetStatusSuccessfull(string msg)
        {
            Status = StorageCheckStatus.Successfull;
            CurrentStatusMsg = msg;
            SendStatusUpdates();
        }
        protected void SetStatusWarning(string msg)
        {
            Status = StorageCheckStatus.Warning;
            CurrentStatusMsg = msg;
            SendStatusUpdates();
        }
        protected void SetStatusPending(string msg)
        {
            Status = StorageCheckStatus.Pending;
            CurrentStatusMsg = msg;
            SendStatusUpdates();
        }
        protected void SetStatusSkipped(string msg)
        {
            Status = StorageCheckStatus.Skipped;
            CurrentStatusMsg = msg;
            SendStatusUpdates();
        }
        protected void SetStatuTimedOut(string msg)
        {
            Status = StorageCheckStatus.Timedout;
            CurrentStatusMsg = msg;
            SendStatusUpdates();
        }
        protected void SetStatusFatal(string msg)
        {
            Status = StorageCheckStatus.Fatal;
            CurrentStatusMsg = msg;
            SendStatusUpdates();
        }
        /// <summary>
        /// Logs every status change and publishes it under the owning StoreCheck's ID. StoreCheck
        /// must be non-null here.
        /// </summary>
        private void SendStatusUpdates()
        {

            Logging.LoggingManager.LogLine(new StorageCheckLog(nameof(SendStatusUpdates), $"Sending StatusUpdates for Store: {StoreCheck.ID} and Stage: {Name} Status: {Status} Message: {CurrentStatusMsg}"));
            OnStatusMessageReceived(StoreCheck.ID, Name, Status, CurrentStatusMsg);
        }
    }
}
