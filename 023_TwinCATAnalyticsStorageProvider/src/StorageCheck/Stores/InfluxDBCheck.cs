/*
 * Runs a staged diagnostic against an InfluxDB store. It builds a tree of check stages from the
 * requested flags and, unless the tree is only for display, first creates the one DataStore that
 * every stage after Ping shares. Store creation tries three sources in turn: the settings stored
 * under CheckSettings.ID, then CheckSettings.ConnectionString, then the individual server, port,
 * organisation, bucket and credential parameters. Progress is reported as Pending through
 * SendStatusForConnectStage. A failure leaves the store null, which makes CreateStageHierachy
 * return at most the Ping stage.
 */
using Logging;
using System;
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
    /// StoreCheck subclass for the InfluxDB_Plain store type; CheckSettings, StoreIdentifyer and
    /// the status helpers used below are inherited from the base class.
    /// </summary>
    public class InfluxDBCheck : StoreCheck
    {
        #region Construction

        public InfluxDBCheck(StorageCheckSettings settings) : base(settings)
        { }

        #endregion

        #region Functions

        /// <summary>
        /// Builds the stage tree from the flags. Example: Ping | Connect | DatabaseWrite |
        /// DatabaseRead gives [Ping, Connect → DatabaseWrite → DatabaseRead, Disconnect].
        /// DatabaseRead or DatabaseDelete without DatabaseWrite adds nothing, and every stage below
        /// Ping needs the Connect flag.
        /// </summary>
        protected override List<CheckStage> CreateStageHierachy(CheckStages stages, bool isForUI)
        {
            var returnStages = new List<CheckStage>();

            // Ping takes no store, so it is added before store creation and stays in the result
            // even when creation fails.
            if (stages.HasFlag(CheckStages.Ping))
                returnStages.Add(new Ping_Check(this));

            DataStore? ds = null;
            // With isForUI the store is never created, and every later stage receives a null ds.
            if(isForUI == false)
            {
                CreateDataStore(out var newDs);
                // A null store ends the tree here, so Connect and all later stages are left out.
                if (newDs == null) return returnStages;
                ds = newDs!;
            }

            if(stages.HasFlag(CheckStages.Connect))
            {
                // Connect, its children and Disconnect all share the same ds instance.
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

                    // Children are attached in a fixed order: LookForExistingData before
                    // DatabaseWrite under Connect, and Read before Delete under DatabaseWrite.
                    connect.FollowingStages.Add(dbWrite);
                }

                returnStages.Add(connect);

                // Disconnect is a sibling of Connect, not a child, and sits after it in the
                // top-level list.
                returnStages.Add(new Disconnect_Check(this, ds));
            }
            return returnStages;
        }

        /// <summary>
        /// Fills store from one of three sources. The out value is null whenever a step fails, and
        /// CreateStageHierachy treats null as the signal to stop.
        /// </summary>
        public void CreateDataStore(out DataStore store)
        {
            try
            {
                LoggingManager.LogLine(new StorageCheckLog("CheckInfluxDB", $"Getting Settings for -> {StoreIdentifyer}", Severity.DEBUG, DateTime.Now));

                // Assigned before any early return, so every return path leaves the out parameter
                // set.
                store = null;

                SendStatusForConnectStage("Creating storage instance", checkStatus: StorageCheckStatus.Pending);

                InfluxDBStorageSettings? settings = null;
                try
                {
                    // If this throws with one of the two messages tested in the catch below, the
                    // fallback sources are used instead.
                    settings = new InfluxDBStorageSettings(CheckSettings.ID);
                    SendStatusForConnectStage("Using existing storage settings", checkStatus: StorageCheckStatus.Pending);
                    store = DataStore.CreateStorage(eStoreType.InfluxDB_Plain, settings.GetSettingsXML(), new StorageUpdates());

                    if (store != null)
                        LoggingManager.LogLine(new StorageCheckLog("CheckInfluxDB", $"Created Store using existing settings for -> {StoreIdentifyer}", Severity.DEBUG, DateTime.Now));
                    else
                    {
                        SetStatusFatal("Failed to create store using ConnectionString");
                        return;
                    }
                }
                catch (Exception ex)
                {
                    // Only the two not-found messages select the fallback. Any other exception is
                    // rethrown and ends in the outer catch with "Error while creating store!".
                    if(!ex.Message.Contains("Cannot read StorageSettings with Guid") &&
                       !ex.Message.Contains("Error reading SlaveSettings"))
                    {
                        throw;
                    }

                    SendStatusForConnectStage("Storage does not exist. Using new settings", checkStatus: StorageCheckStatus.Pending);

                    // A non-null connection string takes priority over the individual parameters.
                    if (CheckSettings.ConnectionString != null)
                    {
                        //When ConnectionString is set, use connectionstring to open store using static call
                        SendStatusForConnectStage("Using connectionstring", checkStatus: StorageCheckStatus.Pending);

                        settings = new InfluxDBStorageSettings(CheckSettings.ConnectionString);

                        if (settings == null) return;

                        store = DataStore.CreateStorage(eStoreType.InfluxDB_Plain, settings.GetSettingsXML(), new StorageUpdates());

                        if (store != null)
                            LoggingManager.LogLine(new StorageCheckLog("CheckInfluxDB", $"Created Store using ConnectionString for -> {StoreIdentifyer}", Severity.DEBUG, DateTime.Now));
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
                        GetInfluxDBStoreBySettings(out IDataStore? tsStore);

                        if (tsStore == null)
                            return;

                        // The cast throws if the returned IDataStore is not a DataStore; the outer
                        // catch then nulls the store and sets the fatal status.
                        store = (DataStore)tsStore;

                        if (store != null)
                            LoggingManager.LogLine(new StorageCheckLog("CheckInfluxDB", $"Created Store using Settings for -> {StoreIdentifyer}", Severity.DEBUG, DateTime.Now));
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
                // Resets the out value, since an exception can arrive after store was already
                // assigned.
                store = null;
                SetStatusFatal("Error while creating store!");
            }
        }


        /// <summary>
        /// Builds InfluxDB settings from the individual check parameters, choosing token or
        /// username/password authentication from the UseTokenAuth flag. Each exception is logged at
        /// debug level and turned into a fatal status, leaving store null; nothing is rethrown to
        /// the caller.
        /// </summary>
        void GetInfluxDBStoreBySettings(out IDataStore? store)
        {
            store = null;
            const string log = "GetInfluxDBStoreBySettings";

            string? server = null;
            int port = 0;
            string? organsiation = null;
            string? bucket = null;
            bool useTokenAuth = false;
            string? token = null;
            string? password = null;
            string? username = null;

            try
            {
                server = CheckSettings.GetSettingAsString(StorageCheckSettings.SettingsParams.Server);
                port = CheckSettings.GetSettingAsInt(StorageCheckSettings.SettingsParams.Port);
                organsiation = CheckSettings.GetSettingAsString(StorageCheckSettings.SettingsParams.Organisation);
                bucket = CheckSettings.GetSettingAsString(StorageCheckSettings.SettingsParams.Bucket);
                
                // The flag decides which credentials are read; the other set is never requested,
                // so it may be absent from the settings.
                useTokenAuth = CheckSettings.GetSettingAsBool(StorageCheckSettings.SettingsParams.UseTokenAuth);

                if (useTokenAuth)
                {
                    token = CheckSettings.GetSettingAsString(StorageCheckSettings.SettingsParams.Token);

                    var settings = new InfluxDBStorageSettings(server, port, organsiation, bucket, useTokenAuth, token!);
                    // The connection string is built separately and assigned after construction,
                    // before GetSettingsXML produces the XML passed to CreateStorage.
                    settings.ConnectionString = InfluxDBStorageSettings.CreateConnectionString(server, port, organsiation, bucket, useTokenAuth);

                    if (settings == null) return;

                    store = DataStore.CreateStorage(eStoreType.InfluxDB_Plain, settings.GetSettingsXML(), new StorageUpdates());
                }
                else
                {
                    password = CheckSettings.GetSettingAsString(StorageCheckSettings.SettingsParams.Password);
                    username = CheckSettings.GetSettingAsString(StorageCheckSettings.SettingsParams.Username);

                    var settings = new InfluxDBStorageSettings(server, port, organsiation, bucket, useTokenAuth, password!, username!);
                    settings.ConnectionString = InfluxDBStorageSettings.CreateConnectionString(server, port, organsiation, bucket, useTokenAuth, username!);

                    if (settings == null) return;

                    store = DataStore.CreateStorage(eStoreType.InfluxDB_Plain, settings.GetSettingsXML(), new StorageUpdates());
                }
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
                // Catch clauses are tried in order, so this catch-all only receives exceptions
                // other than the four settings exception types above, and it reports the raw
                // message.
                LoggingManager.LogLine(new DebugLog(log, $"Exception thrown for -> {StoreIdentifyer} | with message:  {ex.Message}"));
                SetStatusFatal($"{ex.Message}");
            }
        }
        #endregion
    }
}
