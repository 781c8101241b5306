/*
 * Checks an MsSQL store in stages, following the same flow as InfluxDBCheck. The requested flags
 * become a tree of check stages, and outside UI mode one DataStore of type MsSQL is created first
 * and handed to every stage that needs it. The store comes from the settings saved under
 * CheckSettings.ID. When those are reported missing, it comes from CheckSettings.ConnectionString
 * instead, or else from the server, database, username and password parameters. A null store stops
 * tree building after the optional Ping stage.
 */
using Logging;
using TwinCAT.Analytics.StorageProvider.ASP_Enum;
using TwinCAT.Analytics.StorageProvider.Storage;
using TwinCAT.Analytics.StorageProvider.StorageCheck.Helper;
using TwinCAT.Analytics.StorageProvider.StorageCheck.Stages;
using TwinCAT.Analytics.StorageProvider.StorageCheck.Stages.Checks;
using TwinCAT.Analytics.StorageProvider.Storage.Settings;
using TwinCAT.Analytics.StorageProvider.Settings;

namespace TwinCAT.Analytics.StorageProvider.StorageCheck.Stores
{
    /// <summary>
    /// StoreCheck subclass for eStoreType.MsSQL; CheckSettings, StoreIdentifyer and the status
    /// helpers used below come from the base class.
    /// </summary>
    public class MsSQLBinaryCheck : StoreCheck
    {
        #region Construction

        public MsSQLBinaryCheck(StorageCheckSettings settings) : base(settings)
        { }

        #endregion

        #region Functions

        /// <summary>
        /// Example: Connect | LookForExistingData | DatabaseWrite | DatabaseDelete yields [Connect
        /// → (LookForExistingData, DatabaseWrite → DatabaseDelete), Disconnect]. Without the
        /// Connect flag, the result holds at most Ping.
        /// </summary>
        protected override List<CheckStage> CreateStageHierachy(CheckStages stages, bool isForUI)
        {
            var returnStages = new List<CheckStage>();

            if (stages.HasFlag(CheckStages.Ping))
                returnStages.Add(new Ping_Check(this));

            DataStore? ds = null;
            // Store creation runs once per tree build, before any stage object except Ping is
            // made.
            if (isForUI == false)
            {
                CreateDataStore(out var newDs);
                // Null means creation failed, so only the Ping stage, if requested, is returned.
                if (newDs == null) return returnStages;
                ds = newDs!;
            }

            if (stages.HasFlag(CheckStages.Connect))
            {
                // In UI mode ds is still null here, and the stages are built without a store.
                var connect = new Connect_Check(this, ds);

                if (stages.HasFlag(CheckStages.LookForExistingData))
                    connect.FollowingStages.Add(new LookForExistingData_Check(this, ds));

                if (stages.HasFlag(CheckStages.DatabaseWrite))
                {
                    //if Database write is checked, Database read and Database delete will follow on each other
                    var dbWrite = new DatabaseWrite_Check(this, ds);

                    if (stages.HasFlag(CheckStages.DatabaseRead))
                        dbWrite.FollowingStages.Add(new DatabaseRead_Check(this, ds));

                    if (stages.HasFlag(CheckStages.DatabaseDelete))
                        dbWrite.FollowingStages.Add(new DatabaseDelete_Check(this, ds));

                    connect.FollowingStages.Add(dbWrite);
                }

                returnStages.Add(connect);

                // Disconnect follows Connect in the top-level list regardless of which child
                // stages were added.
                returnStages.Add(new Disconnect_Check(this, ds));
            }

            return returnStages;
        }

        /// <summary>
        /// The out store is non-null only when one of the three sources produced a DataStore, so
        /// callers must check it for null.
        /// </summary>
        public void CreateDataStore(out DataStore store)
        {
            try
            {
                LoggingManager.LogLine(new StorageCheckLog("CheckMsSQL", $"Getting Settings for -> {StoreIdentifyer}", Severity.DEBUG, DateTime.Now));

                store = null;

                SendStatusForConnectStage("Creating storage instance", checkStatus: StorageCheckStatus.Pending);

                MsSQLStorageSettings? settings = null;
                try
                {
                    // First source: the settings already saved under CheckSettings.ID.
                    settings = new MsSQLStorageSettings(CheckSettings.ID);
                    SendStatusForConnectStage("Using existing storage settings", checkStatus: StorageCheckStatus.Pending);
                    store = DataStore.CreateStorage(eStoreType.MsSQL, settings.GetSettingsXML(), new StorageUpdates());

                    if (store != null)
                        LoggingManager.LogLine(new StorageCheckLog("CheckMsSQL", $"Created Store using existing settings for -> {StoreIdentifyer}", Severity.DEBUG, DateTime.Now));
                    else
                    {
                        SetStatusFatal("Failed to create store using ConnectionString");
                        return;
                    }
                }
                catch (Exception ex)
                {
                    // This inner catch filters by message text. Only the two not-found messages
                    // lead to the fallback, and a rethrow lands in the outer catch below, which
                    // nulls the store.
                    if (!ex.Message.Contains("Cannot read StorageSettings with Guid") &&
                       !ex.Message.Contains("Error reading SlaveSettings"))
                    {
                        throw;
                    }

                    SendStatusForConnectStage("Storage does not exist. Using new settings", checkStatus: StorageCheckStatus.Pending);

                    if (CheckSettings.ConnectionString != null)
                    {
                        //When ConnectionString is set, use connectionstring to open store using static call
                        SendStatusForConnectStage("Using connectionstring", checkStatus: StorageCheckStatus.Pending);

                        LoggingManager.LogLine(new StorageCheckLog("CheckMsSQL", $"Connectionstring for -> {StoreIdentifyer} is set", Severity.DEBUG, DateTime.Now));
                        settings = new MsSQLStorageSettings(CheckSettings.ConnectionString);

                        if (settings == null) return;

                        // Logs only whether the parsed settings hold a connection string, not the
                        // string itself.
                        LoggingManager.LogLine(new DebugLog("CheckMsSQL", $"ConnString in settings: {(settings.ConnectionString != null ? "set" : "not set")}"));

                        store = DataStore.CreateStorage(eStoreType.MsSQL, settings.GetSettingsXML(), new StorageUpdates());

                        if (store != null)
                            LoggingManager.LogLine(new StorageCheckLog("CheckMsSQL", $"Created Store using ConnectionString for -> {StoreIdentifyer}", Severity.DEBUG, DateTime.Now));
                        else
                        {
                            SetStatusFatal("Failed to create store using ConnectionString");
                            return;
                        }
                    }
                    else
                    {
                        SendStatusForConnectStage("Using settings", checkStatus: StorageCheckStatus.Pending);

                        //Else use stored settings to create connectionstring
                        GetMsSQLStoreBySettings(out IDataStore? mysqlStore);

                        // A null result returns with store still null; any fatal status comes from
                        // GetMsSQLStoreBySettings.
                        if (mysqlStore == null)
                            return;

                        // The cast throws if the IDataStore is not a DataStore, and the outer
                        // catch turns that into a fatal status.
                        store = (DataStore)mysqlStore;

                        if (store != null)
                            LoggingManager.LogLine(new StorageCheckLog("CheckMsSQL", $"Created Store using Settings for -> {StoreIdentifyer}", Severity.DEBUG, DateTime.Now));
                        else
                        {
                            SetStatusFatal("Failed to create store using settings");
                            return;
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Handles exceptions from every branch, including the rethrown ones, so the caller
                // gets null rather than a partly set store.
                store = null;
                SetStatusFatal("Error while creating store!");
            }
        }

        /// <summary>
        /// Builds settings from four string parameters, with no port and no authentication switch,
        /// unlike the InfluxDB check. Each exception type listed is logged and converted to a fatal
        /// status, leaving store null.
        /// </summary>
        void GetMsSQLStoreBySettings(out IDataStore? store)
        {
            store = null;
            const string log = "GetMsSQLStoreBySettings";

            try
            {
                var server = CheckSettings.GetSettingAsString(StorageCheckSettings.SettingsParams.Server);
                var database = CheckSettings.GetSettingAsString(StorageCheckSettings.SettingsParams.Database);
                var username = CheckSettings.GetSettingAsString(StorageCheckSettings.SettingsParams.Username);
                // If any of these reads throws, the remaining reads and the store creation are
                // skipped and control goes to the matching catch.
                var password = CheckSettings.GetSettingAsString(StorageCheckSettings.SettingsParams.Password);

                var settings = new MsSQLStorageSettings(server, database, username, password);

                if (settings == null) return;

                // The connection string is set on the settings before GetSettingsXML is called on
                // the next line.
                settings.ConnectionString = MsSQLStorageSettings.CreateConnectionString(server, database, username, password);

                store = DataStore.CreateStorage(eStoreType.MsSQL, settings.GetSettingsXML(), new StorageUpdates());
            }
            catch (EmptySettingsParameterException ex)
            {
                LoggingManager.LogLine(new DebugLog(log, $"EmptySettingsParameterException thrown for -> {StoreIdentifyer} | with message: {ex.Message}"));
                SetStatusFatal($"Empty Parameter Found! {ex.Message}");
            }
            catch (MissingSettingsParameterException ex)
            {
                LoggingManager.LogLine(new DebugLog(log, $"MissingSettingsParameterException thrown for -> {StoreIdentifyer} | with message: {ex.Message}"));
                SetStatusFatal($"Missing parameter found!  {ex.Message}");
            }
            catch (NullOrWhiteSpaceStringException ex)
            {
                LoggingManager.LogLine(new DebugLog(log, $"NullOrWhiteSpaceStringException thrown for -> {StoreIdentifyer} | with message:  {ex.Message}"));
                SetStatusFatal($"Empty parameter found!  {ex.Message}");
            }
            catch (CantParseValueException ex)
            {
                LoggingManager.LogLine(new DebugLog(log, $"CantParseValueException thrown for -> {StoreIdentifyer} | with message:  {ex.Message}"));
                SetStatusFatal($"{ex.Message}");
            }
            catch (Exception ex)
            {
                // Catch clauses are tried in order, so this catch-all only sees exceptions other
                // than the four settings exception types, and it passes the raw message on as the
                // fatal status.
                LoggingManager.LogLine(new DebugLog(log, $"Exception thrown for -> {StoreIdentifyer} | with message:  {ex.Message}"));
                SetStatusFatal(ex.Message);
            }
        }

        #endregion
    }
}
