/*
 * Builds the chain of check stages for a plain MS SQL store and creates the single DataStore those
 * stages share. CreateStageHierachy may create the store first, then nests the Connect, write,
 * read and delete checks under one another, passing the same store instance to each.
 * CreateDataStore first tries the settings saved under CheckSettings.ID. Only when reading them
 * fails with one of two known messages does it fall back to the connection string or, if that is
 * null, to the separate server, database, user and password parameters. Failures leave a null
 * store and call SetStatusFatal instead of throwing.
 */
using Logging;
using TwinCAT.Analytics.StorageProvider.Storage;
using TwinCAT.Analytics.StorageProvider.Storage.Settings;
using TwinCAT.Analytics.StorageProvider.StorageCheck.Helper;
using TwinCAT.Analytics.StorageProvider.StorageCheck.Stages;
using TwinCAT.Analytics.StorageProvider.StorageCheck.Stages.Checks;

namespace TwinCAT.Analytics.StorageProvider.StorageCheck.Stores
{
    public class MsSQLPlainCheck : StoreCheck
    { 
        public MsSQLPlainCheck(StorageCheckSettings settings) : base(settings) {}

        /// <summary>
        /// Returns the top-level stages in run order, with child stages held in their parent's
        /// FollowingStages. Example: Ping|Connect|DatabaseWrite|DatabaseRead gives [Ping, Connect →
        /// Write → Read, Disconnect]. LookForExistingData and DatabaseDelete are left out because
        /// their flags are not set.
        /// </summary>
        protected override List<CheckStage> CreateStageHierachy(CheckStages stages, bool isForUI)
        {
            List<CheckStage> list = [];

            if (stages.HasFlag(CheckStages.Ping))
            {
                list.Add(new Ping_Check(this));
            }

            // When isForUI is true no store is created, so store stays null and every stage below
            // receives null despite the null-forgiving operator.
            DataStore? store = null;
            if(!isForUI)
            {
                CreateDataStore(out store);
                // If store creation fails, only the Ping stage (when requested) is returned,
                // because every later stage needs a store.
                if (store is null) { return list; }
            }            

            if (stages.HasFlag(CheckStages.Connect))
            {
                Connect_Check connectStage = new(this, store!);

                // LookForExistingData and the write stage are siblings under Connect, while read
                // and delete hang under write.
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
                // Disconnect is a top-level sibling placed after Connect, not a child of it, and
                // is added only together with the Connect stage.
                list.Add(new Disconnect_Check(this, store!));
            }

            return list;
        }
         
        /// <summary>
        /// Leaves store either as a usable instance or as null, so callers must test for null;
        /// failures are reported through SetStatusFatal, not thrown. Any exception not handled
        /// inside, including the rethrow from the inner catch, ends in the outer catch.
        /// </summary>
        public void CreateDataStore(out DataStore? store)
        {
            try
            {
                LoggingManager.LogLine(new StorageCheckLog("CheckMsSQLPlain", "Getting Settings for -> " + StoreIdentifyer));
                store = null;
                SendStatusForConnectStage("Creating storage instance", StorageCheckStatus.Pending);

                MsSQLPlainStorageSettings? settings = null;

                try
                {
                    // Loads the settings saved under CheckSettings.ID; when none exist, the
                    // exception raised here is turned into the fallback path by the catch below.
                    settings = new MsSQLPlainStorageSettings(CheckSettings.ID);
                    SendStatusForConnectStage("Using existing storage settings",StorageCheckStatus.Pending);
                    store = DataStore.CreateStorage(ASP_Enum.eStoreType.MsSQL_Plain, settings.GetSettingsXML(), new StorageUpdates());                     
                                        
                    if (store is not null) 
                    {
                        LoggingManager.LogLine(new StorageCheckLog("CheckMsSQLPlain", "Created Store using existing settings for -> " + StoreIdentifyer));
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
                    // Only the two messages that mean no saved settings exist allow the fallback.
                    // Any other exception is rethrown to the outer catch, which clears store.
                    if (!ex1.Message.Contains("Cannot read StorageSettings with Guid") && !ex1.Message.Contains("Error reading SlaveSettings"))
                    {
                        throw;
                    }

                    #endregion CatchExistingStorageSettings
                    SendStatusForConnectStage("Storage does not exist. Using new settings", StorageCheckStatus.Pending);

                    // A non-null connection string takes priority over the separate server,
                    // database, user and password parameters.
                    if (CheckSettings.ConnectionString is not null)
                    {
                        SendStatusForConnectStage("Using connectionstring", StorageCheckStatus.Pending);
                        LoggingManager.LogLine(new StorageCheckLog("CheckMsSQLPlain", $"Connectionstring for -> {StoreIdentifyer} is set"));
                        settings = new MsSQLPlainStorageSettings(CheckSettings.ConnectionString);

                        if (settings is null)
                        {                            
                            return;
                        }

                        // Logs only whether the connection string is empty or set, so its value
                        // does not appear in the debug log.
                        LoggingManager.LogLine(new DebugLog("CheckMsSQLPlain", "ConnString in settings: " + (string.IsNullOrEmpty(settings.ConnectionString?.ToString()) ? "<empty>" : "<set>")));
                        store = DataStore.CreateStorage(ASP_Enum.eStoreType.MsSQL_Plain, settings.GetSettingsXML(), new StorageUpdates()); 
                        
                        if (store is not null)
                        {
                            LoggingManager.LogLine(new StorageCheckLog("CheckMsSQLPlain", "Created Store using ConnectionString for -> " + StoreIdentifyer));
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
                        GetMsSQLStoreBySettings(out IDataStore? storeNew);

                        // Null means no store could be built. When that came from a caught
                        // exception, GetMsSQLStoreBySettings has already called SetStatusFatal,
                        // and this branch adds no status of its own.
                        if(storeNew is null)
                        {                            
                            return;
                        }

                        store = (DataStore)storeNew;
                        if (store is not null)
                        {
                            LoggingManager.LogLine(new StorageCheckLog("CheckMsSQLPlain", "Created Store using Settings for -> " + StoreIdentifyer));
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
                // Clears store so that a store assigned before the exception is not handed to the
                // stages.
                store = null;                
                SetStatusFatal("Error while creating store!");                
            }            
        }

        /// <summary>
        /// Builds a store from the separate Server, Database, Username and Password parameters.
        /// Each caught exception is logged with its type and message and passed to SetStatusFatal,
        /// and store stays null.
        /// </summary>
        private void GetMsSQLStoreBySettings(out IDataStore? store)
        {
            store = null;
            string source = nameof(GetMsSQLStoreBySettings);            

            try
            {
                string server = CheckSettings.GetSettingAsString(StorageCheckSettings.SettingsParams.Server);
                string db = CheckSettings.GetSettingAsString(StorageCheckSettings.SettingsParams.Database);
                string user = CheckSettings.GetSettingAsString(StorageCheckSettings.SettingsParams.Username);
                string pass = CheckSettings.GetSettingAsString(StorageCheckSettings.SettingsParams.Password);

                MsSQLPlainStorageSettings msSQLSettings = new(server, db, user, pass);
                // The connection string is filled in after construction, from the same four
                // values.
                msSQLSettings.ConnectionString = MsSQLPlainStorageSettings.CreateConnectionString(server, db, user, pass);
                
                store = DataStore.CreateStorage(ASP_Enum.eStoreType.MsSQL_Plain, msSQLSettings.GetSettingsXML(), new StorageUpdates());
            }
            catch(EmptySettingsParameterException ex)
            {
                LoggingManager.LogLine(new DebugLog(source, $"EmptySettingsParameterException thrown for -> {StoreIdentifyer} | with message: {ex.Message}"));
                SetStatusFatal("Empty Parameter Found! " + ex.Message);                
            }
            catch(MissingSettingsParameterException ex)
            {
                LoggingManager.LogLine(new DebugLog(source, $"MissingSettingsParameterException thrown for -> {StoreIdentifyer} | with message: {ex.Message}"));
                SetStatusFatal("Missing parameter found!  "+ ex.Message);                
            }
            catch(NullOrWhiteSpaceStringException ex)
            {
                LoggingManager.LogLine(new DebugLog(source, $"NullOrWhiteSpaceStringException thrown for -> {StoreIdentifyer} | with message:  {ex.Message}"));
                SetStatusFatal("Empty parameter found!  "+ ex.Message);                
            }
            catch(CantParseValueException ex)
            {
                LoggingManager.LogLine(new DebugLog(source, $"CantParseValueException thrown for -> {StoreIdentifyer} | with message:  {ex.Message}"));
                SetStatusFatal(ex.Message ?? "");
            }
            catch(Exception ex)
            {
                // Catches all remaining exceptions, including failures inside
                // DataStore.CreateStorage, so none of them reach CreateDataStore.
                LoggingManager.LogLine(new DebugLog(source, $"Exception thrown for -> {StoreIdentifyer} | with message:  {ex.Message}"));
                SetStatusFatal(ex.Message);
            }           
        }
    }
}
