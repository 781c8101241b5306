/*
 * Runs the whole check for one configured store and combines its stages' results into one final
 * status. CreateTypeSpecificStoreCheck picks a type-specific subclass, which builds the stage tree
 * in CreateStageHierachy. GetStagesToExcecute must fill StageList before StartChecks is called;
 * otherwise StartChecks finds no stages and does nothing. StartChecks runs the top-level stages in
 * order and relays every stage event through its own StatusMessageReceived. GetFinalStatus then
 * walks the tree and publishes the worst status found.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Text;
using TwinCAT.Analytics.StorageProvider.ASP_Enum;
using TwinCAT.Analytics.StorageProvider.Storage;
using TwinCAT.Analytics.StorageProvider.StorageCheck.Helper;
using TwinCAT.Analytics.StorageProvider.StorageCheck.Stages;
using TwinCAT.Analytics.StorageProvider.StorageCheck.Stages.Checks;

namespace TwinCAT.Analytics.StorageProvider.StorageCheck.Stores
{
    public class StoreCheck
    {
        public Stopwatch CheckDuration { get; protected set; } = new Stopwatch();
        public List<string> StatusMessages { get; } = new List<string>();
        public List<CheckStage> StageList { get; protected set; } = new List<CheckStage>();

        /// <summary>
        /// Running maximum used by GetFinalStatus. It is reset from Status at the start of each
        /// summary.
        /// </summary>
        StorageCheckStatus worstStatus = StorageCheckStatus.Successfull;
        public StoreCheck(StorageCheckSettings settings)
        {
            CheckSettings = settings;
            ID = settings.ID;
            // Example with ID g: if StoreName is blank and StoreType is CSVFile, both StoreName
            // and StoreIdentifyer become CSVFile[g]. If StoreName is Line1, StoreName is Line1 and
            // StoreIdentifyer is Line1[g].
            StoreName = string.IsNullOrWhiteSpace(settings.StoreName) ? $"{settings.StoreType}[{ID}]" : settings.StoreName;
            StoreIdentifyer = string.IsNullOrWhiteSpace(settings.StoreName) ? $"{settings.StoreType}[{ID}]" : $"{settings.StoreName}[{ID}]";
        }

        public StorageCheckSettings CheckSettings { get; }
        protected DataStore? Store { get; }

        public string StoreName { get; }
        public string StoreIdentifyer { get; }
        public Guid ID { get; }
        /// <summary>
        /// Reading returns the last message appended, or empty if there is none. Writing appends
        /// instead of replacing and ignores null, so the history grows by one with each status set.
        /// </summary>
        public string CurrentStatusMsg { get => StatusMessages.Count > 0 ? StatusMessages[StatusMessages.Count - 1] : string.Empty; set { if (!(value is null)) StatusMessages.Add(value); } }
        public StorageCheckStatus Status { get; protected set; }


        public event EventHandler<StorageCheckStatusMessageEventArgs>? StatusMessageReceived;
        protected void OnStatusMessageReceived(string target, StorageCheckStatus status, string message)
        {
            StatusMessageReceived?.Invoke(this, new StorageCheckStatusMessageEventArgs(target, status, message));
        }
        /// <summary>
        /// Store-level events carry no stage, unlike stage events, which are relayed with their
        /// CheckStages value.
        /// </summary>
        protected void OnStatusMessageReceived(Guid targetId, StorageCheckStatus status, string message)
        {

            Logging.LoggingManager.LogLine(new StorageCheckLog(nameof(OnStatusMessageReceived), $"Sending StatusUpdates for Store: {targetId} Status: {status} Message: {message}"));
            StatusMessageReceived?.Invoke(this, new StorageCheckStatusMessageEventArgs(targetId, status, message));
        }
        protected void OnStatusMessageReceived(Guid targetId, CheckStages stage, StorageCheckStatus status, string message)
        {

            Logging.LoggingManager.LogLine(new StorageCheckLog(nameof(OnStatusMessageReceived), $"Sending StatusUpdates for Store: {targetId} Status: {status} Message: {message}"));
            StatusMessageReceived?.Invoke(this, new StorageCheckStatusMessageEventArgs(targetId, stage, status, message));
        }
        /// <summary>
        /// Relays stage events with the stage, not this StoreCheck, as sender.
        /// </summary>
        private void Stage_StatusMessageReceived(object? sender, StorageCheckStatusMessageEventArgs e)
        {
            StatusMessageReceived?.Invoke(sender, e);
        }

        /// <summary>
        /// Returns null for any store type not listed. AnalyticsFile and CSVFile share one check
        /// class.
        /// </summary>
        public static StoreCheck? CreateTypeSpecificStoreCheck(StorageCheckSettings settings)
        {
            return settings.StoreType switch
            {
                eStoreType.AnalyticsFile => new AlyAndCSVFileCheck(settings),
                eStoreType.CSVFile => new AlyAndCSVFileCheck(settings),
                eStoreType.AzureBlob => new AzureBlobCheck(settings),
                eStoreType.Apache_IoTDB => new ApacheIoTDBCheck(settings),
                eStoreType.MsSQL_Plain => new MsSQLPlainCheck(settings),
                eStoreType.MsSQL => new MsSQLBinaryCheck(settings),
                eStoreType.PostgreSQL => new PostgreSQLCheck(settings),
                eStoreType.InfluxDB_Plain => new InfluxDBCheck(settings),
                _ => null
            };
        }
        public async Task StartChecks()
        {
            Logging.LoggingManager.LogLine(new DebugLog("StartChecks", "Starting Checks for " + StoreIdentifyer));
            // With no stages, no final status is computed or sent.
            if (StageList.Count != 0)
            {
                foreach (CheckStage stage in StageList)
                {
                    Logging.LoggingManager.LogLine(new DebugLog(nameof(StartChecks), $"{StoreIdentifyer} has status {Status}"));
                    // Attached only while the stage runs. The stage relays its followers' events
                    // itself, so this one subscription covers its whole subtree.
                    stage.StatusMessageReceived += Stage_StatusMessageReceived;
                    // For the stages shown, StartStageAsync awaits StartNextCheckAsync, so each
                    // top-level stage finishes its subtree before the next one starts.
                    await stage.StartStageAsync();
                    stage.StatusMessageReceived -= Stage_StatusMessageReceived;
                }
                GetFinalStatus();

            }
        }

        private void GetFinalStatus()
        {
            // Starting from the store's own Status lets an earlier store-level result count as
            // well.
            this.worstStatus = this.Status;
            foreach (CheckStage s in this.StageList)
            {
                // Every stage in the tree is ranked, including skipped ones, which count as
                // severity 0.
                GetFinalStatusRecursive(s);
            }
            switch (this.worstStatus)
            {
                case StorageCheckStatus.Fatal:
                    SetStatusFatal("");
                    return;
                case StorageCheckStatus.Error:
                    SetStatusError("");
                    return;
                case StorageCheckStatus.Timedout:
                // Timedout is reported as Failed at store level. Each case sends an empty message,
                // which is also appended to StatusMessages.
                case StorageCheckStatus.Failed:
                    SetStatusFailed("");
                    return;
                case StorageCheckStatus.Warning:
                    SetStatusWarning("");
                    return;
                case StorageCheckStatus.Successfull:
                    SetStatusSuccessfull("");
                    return;
                // Pending, Skipped and unknown values end as Successfull.
                default:
                    SetStatusSuccessfull("");
                    return;
            }
        }

        private void GetFinalStatusRecursive(CheckStage stage)
        {
            UpdateWorstStatus(stage.Status, $"Stage: {stage.Name} {GetStatusMessage(stage.Status)}");

            foreach (CheckStage s in stage.FollowingStages)
            {
                GetFinalStatusRecursive(s);
            }
        }

        private string GetStatusMessage(StorageCheckStatus status)
        {
            switch (status)
            {
                case StorageCheckStatus.Pending:
                    return "";
                case StorageCheckStatus.Successfull:
                    return "";
                case StorageCheckStatus.Warning:
                    return "sent a warning!";
                case StorageCheckStatus.Failed:
                    return "failed!";
                case StorageCheckStatus.Timedout:
                    return "timed out!";
                case StorageCheckStatus.Skipped:
                    return "";
                case StorageCheckStatus.Error:
                    return "encountered an error!";
                case StorageCheckStatus.Fatal:
                    return "caused a fatal error!";
                default: return "";
            }
        }

        private void UpdateWorstStatus(StorageCheckStatus status, string message)
        {
            // Severity scale: 0 for Skipped, Pending and Successfull; 1 for Warning; 2 for Failed
            // and Timedout; 3 for Error; 4 for Fatal.
            int GetSeverity(StorageCheckStatus s)
            {

                switch (s)
                {
                    case StorageCheckStatus.Skipped:
                        return 0;
                    case StorageCheckStatus.Pending:
                        return 0;
                    case StorageCheckStatus.Successfull:
                        return 0;
                    case StorageCheckStatus.Warning:
                        return 1;
                    case StorageCheckStatus.Failed:
                        return 2;
                    case StorageCheckStatus.Error:
                        return 3;
                    case StorageCheckStatus.Fatal:
                        return 4;
                    case StorageCheckStatus.Timedout:
                        return 2;
                    default: return 0;
                }

            }

            // The comparison is strictly greater, so among equal severities the first one found is
            // kept. Example: Connect Timedout and then Write Failed are both 2, so worstStatus
            // stays Timedout, and the store ends Failed either way.
            if (GetSeverity(status) > GetSeverity(this.worstStatus))
            {
                this.worstStatus = status;
            }
        }

        /// <summary>
        /// Appends to StageList, so each call adds another copy of the configured stages.
        /// </summary>
        public void GetStagesToExcecute()
        {


            // Builds from Stages, the configured selection, with isForUI false.
            List<CheckStage> stages = CreateStageHierachy(CheckSettings.Stages, false);
            StageList.AddRange(stages);

            StringBuilder sb = new StringBuilder();
            foreach (CheckStage stage in StageList)
            {
                sb.Append(stage.Name.ToString());
                sb.Append(" - ");
            }

            Logging.LoggingManager.LogLine(new StorageCheckLog(nameof(GetStagesToExcecute), "Excecuting Stages [" + sb.ToString() + "]"));
        }
        /// <summary>
        /// Builds from AvailableStages and returns the list without storing it, so it does not
        /// change what StartChecks runs.
        /// </summary>
        public virtual List<CheckStage> GetCheckHierachy(bool isForUI)
        {

            return CreateStageHierachy(CheckSettings.AvailableStages, isForUI);
        }
        /// <summary>
        /// The base returns an empty list, so only a subclass that overrides this gets any stages
        /// to run.
        /// </summary>
        protected virtual List<CheckStage> CreateStageHierachy(CheckStages stages, bool isForUI)
        {
            //does nothing , is overrided in implementation
            return new List<CheckStage>();
        }
        /// <summary>
        /// The store-level setters set the status, then append the message, then raise an event
        /// built from both.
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
        protected void SetStatusPending(string msg)
        {
            Status = StorageCheckStatus.Pending;
            CurrentStatusMsg = msg;
            SendStatusUpdates();
        }
        protected void SetStatusWarning(string msg)
        {
            Status = StorageCheckStatus.Warning;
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
        /// Sends a message tagged with the Connect stage under this store's ID without changing
        /// Status or StatusMessages.
        /// </summary>
        protected void SendStatusForConnectStage(string msg, StorageCheckStatus checkStatus)
        {
            OnStatusMessageReceived(ID, CheckStages.Connect, checkStatus, msg);
        }
        private void SendStatusUpdates()
        {
            OnStatusMessageReceived(ID, Status, CurrentStatusMsg);
        }
    }
}
