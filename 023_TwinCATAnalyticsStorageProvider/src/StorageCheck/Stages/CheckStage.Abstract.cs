using TwinCAT.Analytics.StorageProvider.ASP_Enum;
using TwinCAT.Analytics.StorageProvider.Storage;
using TwinCAT.Analytics.StorageProvider.StorageCheck.Stores;

namespace TwinCAT.Analytics.StorageProvider.StorageCheck.Stages
{
    internal abstract partial class CheckStage
    {
        #region Fields

        public event EventHandler<CheckStageStatusMessageEventArgs>? StatusMessage;
        public event EventHandler<CheckStageEventArgs>? ActiveCheckFinished;

        #endregion Fields

        #region Constructors

        /// <summary>
        /// Reuses the store from the preceding stage so connection state carries over between
        /// stages.
        /// </summary>
        public CheckStage(StoreCheck storeStorageCheck)
        {
            StoreCheck = storeStorageCheck;
            store = storeStorageCheck.GetPreviousStore();
            Name = CheckStages.None;
        }

        public CheckStage(StoreCheck storeStorageCheck, DataStore dataStore)
        {
            StoreCheck = storeStorageCheck;
            store = dataStore;
            Name = CheckStages.None;
        }

        public CheckStage(StoreCheck storeStorageCheck, CheckStages name)
        {
            StoreCheck = storeStorageCheck;
            store = storeStorageCheck.GetPreviousStore();
            Name = name;
        }

        #endregion Constructors

        #region Properties

        public CheckStages Name { get; set; }

        #endregion Properties

        #region Methods

        /// <summary>
        /// Disconnects, marks the check cancelled, then advances without awaiting, so errors in the
        /// next step are not observed here.
        /// </summary>
        public void Cancel()
        {
            store?.Disconnect();
            StoreCheck.IsCanceled = true;
            StartNextCheckAsync();
        }

        /// <summary>
        /// Gets the File Path based on the current StorageCheckSettings of -> <see cref="CheckStage.StoreCheck"/>
        /// </summary>
        /// <returns>Returns an empty string if the store type isn't file based</returns>
        public string GetFilePath()
        {
            if (IsFileBasedProvider() == false) return "";
            return StoreCheck.CheckSettings.GetSettingAsString(StorageCheckSettings.SettingsParams.LocalFile);
        }

        public abstract Task StartStageAsync();

        /// <summary>
        /// Order matters: the check is marked inactive and listeners notified before the next stage
        /// starts, and this stage is disposed only after it returns.
        /// </summary>
        public async Task StartNextCheckAsync()
        {
            StoreCheck.IsActive = false;
            OnActiveCheckFinished(new CheckStageEventArgs());
            await StoreCheck.StartNextCheckAsync();
            this.Dispose();
        }


        private bool IsFileBasedProvider()
        {
            // Only SQLite and SQLCE4 count as file based; all other store types get an empty file
            // path.
            if (StoreCheck.CheckSettings.StoreType == eStoreType.SQLite || StoreCheck.CheckSettings.StoreType == eStoreType.SQLCE4)
                return true;
            return false;
        }

        private void OnActiveCheckFinished(CheckStageEventArgs e)
        {
            // Copied to a local so an unsubscribe between the check and the call cannot cause a
            // null invocation.
            EventHandler<CheckStageEventArgs>? handler = ActiveCheckFinished;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        protected void OnStatusMessage(CheckStageStatusMessageEventArgs e)
        {
            EventHandler<CheckStageStatusMessageEventArgs>? handler = StatusMessage;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        /// <summary>
        /// Set the Status of the current CheckStage to -> <see cref="StorageCheckStatus.Done"/>
        /// </summary>
        /// <param name="message"></param>
        protected void SetStatusDone(string message)
        {
            OnStatusMessage(new CheckStageStatusMessageEventArgs(message, (ulong)Name, StorageCheckStatus.Done));
        }

        /// <summary>
        /// Set the Status of the current CheckStage to -> <see cref="StorageCheckStatus.Pending"/>
        /// </summary>
        /// <param name="message"></param>
        protected void SetStatusPending(string message)
        {
            OnStatusMessage(new CheckStageStatusMessageEventArgs(message, (ulong)Name, StorageCheckStatus.Pending));
        }

        /// <summary>
        /// Set the Status of the current CheckStage to -> <see cref="StorageCheckStatus.Warning"/>
        /// </summary>
        /// <param name="message"></param>
        protected void SetStatusWarning(string message)
        {
            OnStatusMessage(new CheckStageStatusMessageEventArgs(message, (ulong)Name, StorageCheckStatus.Warning));
        }

        /// <summary>
        /// Set the Status of the current CheckStage to -> <see cref="StorageCheckStatus.Failed"/>
        /// </summary>
        /// <param name="message"></param>
        protected void SetStatusFailed(string message)
        {
            OnStatusMessage(new CheckStageStatusMessageEventArgs(message, (ulong)Name, StorageCheckStatus.Failed));
        }

        /// <summary>
        /// Set the Status of the current CheckStage to -> <see cref="StorageCheckStatus.Initializing"/>
        /// </summary>
        /// <param name="message"></param>
        protected void SetStatusInitializing(string message)
        {
            OnStatusMessage(new CheckStageStatusMessageEventArgs(message, (ulong)Name, StorageCheckStatus.Initializing));
        }

        /// <summary>
        /// Set the Status of the current CheckStage to -> <see cref="StorageCheckStatus.Successfull"/>
        /// </summary>
        /// <param name="message"></param>
        protected void SetStatusSuccessfull(string message)
        {
            OnStatusMessage(new CheckStageStatusMessageEventArgs(message, (ulong)Name, StorageCheckStatus.Successfull));
        }

        /// <summary>
        /// Set the Status of the current CheckStage to -> <see cref="StorageCheckStatus.Skipped"/>
        /// </summary>
        /// <param name="message"></param>
        protected void SetStatusSkipped(string message)
        {
            OnStatusMessage(new CheckStageStatusMessageEventArgs(message, (ulong)Name, StorageCheckStatus.Skipped));
        }

        /// <summary>
        /// Set the Status of the current CheckStage to -> <see cref="StorageCheckStatus.Fatal"/>
        /// </summary>
        /// <param name="message"></param>
        protected void SetStatusFatal(string message)
        {
            OnStatusMessage(new CheckStageStatusMessageEventArgs(message, (ulong)Name, StorageCheckStatus.Fatal));
        }

        /// <summary>
        /// Set the Status of the current CheckStage to -> <see cref="StorageCheckStatus.Checking"/>
        /// </summary>
        /// <param name="message"></param>
        protected void SetStatusChecking(string message)
        {
            OnStatusMessage(new CheckStageStatusMessageEventArgs(message, (ulong)Name, StorageCheckStatus.Checking));
        }

        /// <summary>
        /// Set the Status of the current CheckStage to -> <see cref="StorageCheckStatus.Error"/>
        /// </summary>
        /// <param name="message"></param>
        protected void SetStatusError(string message)
        {
            OnStatusMessage(new CheckStageStatusMessageEventArgs(message, (ulong)Name, StorageCheckStatus.Error));
        }

        /// <summary>
        /// Set the Status of the current CheckStage to -> <see cref="StorageCheckStatus.Timedout"/>
        /// </summary>
        /// <param name="message"></param>
        protected void SetStatuTimedOut(string message)
        {
            OnStatusMessage(new CheckStageStatusMessageEventArgs(message, (ulong)Name, StorageCheckStatus.Timedout));
        }

        protected void Store_StoreCheckStatusMessage(object? sender, DataStoreStatusMessageEventArgs e)
        {
            // Maps the store's state to StorageCheckStatus by integer value, so both enums must
            // keep matching order.
            OnStatusMessage(new CheckStageStatusMessageEventArgs(e.Message, (ulong)Name, (StorageCheckStatus)(int)(e.State)));
        }

        #endregion Methods
    }
}
