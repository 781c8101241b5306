/*
 * Builds the check-stage chain for a PostgreSQL store and creates the one DataStore every stage
 * uses. CreateStageHierachy adds Ping, creates the store unless the chain is only for display,
 * then nests LookForExistingData and write under Connect and read and delete under write.
 * CreateDataStore prefers the settings saved under CheckSettings.ID. When those are reported
 * missing, it uses the connection string or, when that is null, the host, database, port, user and
 * password parameters read by GetPostgreSQLStoreBySettings. Each failure path ends with a null
 * store and a SetStatusFatal call.
 */
using Logging;
using TwinCAT.Analytics.StorageProvider.Storage;
using TwinCAT.Analytics.StorageProvider.Storage.Settings;
using TwinCAT.Analytics.StorageProvider.StorageCheck.Helper;
using TwinCAT.Analytics.StorageProvider.StorageCheck.Stages;
using TwinCAT.Analytics.StorageProvider.StorageCheck.Stages.Checks;

namespace TwinCAT.Analytics.StorageProvider.StorageCheck.Stores
{
    public class PostgreSQLCheck : StoreCheck
    {
        public PostgreSQLCheck(StorageCheckSettings settings) : base(settings) { 

        }

        /// <summary>
        /// Returns stages in the order they run, with nested ones held in FollowingStages. Example:
        /// Ping|Connect|LookForExistingData|DatabaseWrite|DatabaseDelete gives [Ping, Connect →
        /// (LookForExistingData, Write → Delete), Disconnect].
        /// </summary>
        protected override List<CheckStage> CreateStageHierachy(CheckStages stages, bool isForUI)
        {
            List<CheckStage> list = [];

            if (stages.HasFlag(CheckStages.Ping))
            {
                list.Add(new Ping_Check(this));
            }

            DataStore? store = null;
            // For the UI no store is built; store remains null and every stage is constructed with
            // null.
            if (!isForUI)
            {
                CreateDataStore(out store);
                // Without a store, only the optional Ping stage is returned, because every later
                // stage needs a store.
                if (store is null) { return list; }
            }

            if (stages.HasFlag(CheckStages.Connect))
            {
                Connect_Check connectStage = new(this, store!);

                if (stages.HasFlag(CheckStages.LookForExistingData))
                {
                    connectStage.FollowingStages.Add(new LookForExistingData_Check(this, store!));
                }

                if (stages.HasFlag(CheckStages.DatabaseWrite))
                {
                    DatabaseWrite_Check write = new(this, store!);

                    if (stages.HasFlag(CheckStages.DatabaseRead))
                    {
                        write.FollowingStages.Add(new DatabaseRead_Check(this, store!));
                    }

                    if (stages.HasFlag(CheckStages.DatabaseDelete))
                    {
                        write.FollowingStages.Add(new DatabaseDelete_Check(this, store!));
                    }

                    connectStage.FollowingStages.Add(write);
                }

                list.Add(connectStage);
                // Disconnect follows Connect at the top level and exists only when the Connect
                // flag is set.
                list.Add(new Disconnect_Check(this, store!));
            }

            return list;
        }

        /// <summary>
        /// On return, store is either a created instance or null, and callers must check it. Errors
        /// are turned into SetStatusFatal calls, and anything rethrown or unexpected is caught by
        /// the outer catch.
        /// </summary>
        public void CreateDataStore(out DataStore? store)
        {
            try
            {
                LoggingManager.LogLine(new StorageCheckLog("CheckPostreSQL", "Getting Settings for -> " + StoreIdentifyer));
                store = null;
                SendStatusForConnectStage("Creating storage instance", StorageCheckStatus.Pending);

                PostgreSQLStorageSettings? settings = null;

                try
                {
                    // Reads the settings stored for CheckSettings.ID; an exception here when they
                    // do not exist sends control to the catch below.
                    settings = new PostgreSQLStorageSettings(CheckSettings.ID);
                    SendStatusForConnectStage("Using existing storage settings", StorageCheckStatus.Pending);
                    store = DataStore.CreateStorage(ASP_Enum.eStoreType.PostgreSQL, settings.GetSettingsXML(), new StorageUpdates());

                    if (store is not null)
                    {
                        LoggingManager.LogLine(new StorageCheckLog("CheckPostreSQL", "Created Store using existing settings for -> " + StoreIdentifyer));
                        return;
                    }
                    else
                    {
                        SetStatusFatal("Failed to create store using ConnectionString");
                        return;
                    }
                }

                #region CatchExistingStorageSettings
                catch (Exception ex1)
                {
                    // Falls back only for the two messages that signal absent saved settings.
                    // Every other exception is rethrown to the outer catch, which returns a null
                    // store.
                    if (!ex1.Message.Contains("Cannot read StorageSettings with Guid") && !ex1.Message.Contains("Error reading SlaveSettings"))
                    {
                        throw;
                    }

                    #endregion CatchExistingStorageSettings
                    SendStatusForConnectStage("Storage does not exist. Using new settings", StorageCheckStatus.Pending);

                    // A connection string, when present, is used instead of the separate
                    // connection parameters.
                    if (CheckSettings.ConnectionString is not null)
                    {
                        SendStatusForConnectStage("Using connectionstring", StorageCheckStatus.Pending);
                        settings = new PostgreSQLStorageSettings(CheckSettings.ConnectionString);

                        if (settings is null)
                        {
                            return;
                        }

                        store = DataStore.CreateStorage(ASP_Enum.eStoreType.PostgreSQL, settings.GetSettingsXML(), new StorageUpdates());

                        if (store is not null)
                        {
                            LoggingManager.LogLine(new StorageCheckLog("CheckPostreSQL", "Created Store using ConnectionString for -> " + StoreIdentifyer));
                            return;
                        }
                        else
                        {
                            SetStatusFatal("Failed to create store using ConnectionString");
                            return;
                        }
                    }
                    else
                    {
                        SendStatusForConnectStage("Using settings", StorageCheckStatus.Pending);
                        GetPostgreSQLStoreBySettings(out IDataStore? storeNew);

                        // A null result means no store was built. If a caught exception caused it,
                        // GetPostgreSQLStoreBySettings has already called SetStatusFatal, so
                        // nothing further is reported here.
                        if (storeNew is null)
                        {
                            return;
                        }

                        store = (DataStore)storeNew;
                        if (store is not null)
                        {
                            LoggingManager.LogLine(new StorageCheckLog("CheckPostreSQL", "Created Store using Settings for -> " + StoreIdentifyer));
                            return;
                        }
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
                // Resets store so that a store assigned before the exception is not passed on to
                // the stages.
                store = null;
                SetStatusFatal("Error while creating store!");
            }
        }
     
        /// <summary>
        /// Creates a store from the Host, Database, Port, Username and Password parameters. Each
        /// caught exception is logged with its type and reported through SetStatusFatal, leaving
        /// store null.
        /// </summary>
        private void GetPostgreSQLStoreBySettings(out IDataStore? store)
        {
            store = null;
            string source = nameof(GetPostgreSQLStoreBySettings);
            int port = 0;
            string host, db;

            try
            {
                host = CheckSettings.GetSettingAsString(StorageCheckSettings.SettingsParams.Host);
                db = CheckSettings.GetSettingAsString(StorageCheckSettings.SettingsParams.Database);
                // Port is read as an integer, unlike the other parameters, which are read as
                // strings.
                port = CheckSettings.GetSettingAsInt(StorageCheckSettings.SettingsParams.Port);
                string user = CheckSettings.GetSettingAsString(StorageCheckSettings.SettingsParams.Username);
                string pass = CheckSettings.GetSettingAsString(StorageCheckSettings.SettingsParams.Password);


                PostgreSQLStorageSettings postgreSQLSettings = new(host, db, port, user, pass);
                if (postgreSQLSettings is not null)
                {
                    // The connection string is built from the same five values and set on the
                    // settings before their XML is passed to CreateStorage.
                    postgreSQLSettings.ConnectionString = PostgreSQLStorageSettings.CreateConnectionString(host, db, port, user, pass);
                    store = DataStore.CreateStorage(ASP_Enum.eStoreType.PostgreSQL, postgreSQLSettings.GetSettingsXML(), new StorageUpdates());
                }
            }
            catch (EmptySettingsParameterException ex)
            {
                LoggingManager.LogLine(new DebugLog(source, $"EmptySettingsParameterException thrown for -> {StoreIdentifyer} | with message: {ex.Message}"));
                SetStatusFatal("Empty Parameter Found! " + ex.Message);
            }
            catch (MissingSettingsParameterException ex)
            {
                LoggingManager.LogLine(new DebugLog(source, $"MissingSettingsParameterException thrown for -> {StoreIdentifyer} | with message: {ex.Message}"));
                SetStatusFatal("Missing parameter found!  " + ex.Message);
            }
            catch (NullOrWhiteSpaceStringException ex)
            {
                LoggingManager.LogLine(new DebugLog(source, $"NullOrWhiteSpaceStringException thrown for -> {StoreIdentifyer} | with message:  {ex.Message}"));
                SetStatusFatal("Empty parameter found!  " + ex.Message);
            }
            catch (CantParseValueException ex)
            {
                LoggingManager.LogLine(new DebugLog(source, $"CantParseValueException thrown for -> {StoreIdentifyer} | with message:  {ex.Message}"));
                SetStatusFatal(ex.Message ?? "");
            }
            catch (Exception ex)
            {
                // Catches every other exception, including ones thrown by DataStore.CreateStorage,
                // so none propagate to CreateDataStore.
                LoggingManager.LogLine(new DebugLog(source, $"Exception thrown for -> {StoreIdentifyer} | with message:  {ex.Message}"));
                SetStatusFatal(ex.Message);
            }
        }
    }
}
