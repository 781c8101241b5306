/*
 * Checks a local AnalyticsFile or CSVFile store by building a tree of check stages.
 * CreateStageHierachy may place a path-length check first. Unless the tree is built for the UI, it
 * then creates the data store and stops early if that fails. The path-existence check carries the
 * connect, write-permission and existing-data checks as its followers. Store creation reuses the
 * saved settings for the check's ID when they can be read, and otherwise builds new ones from the
 * store name and folder path. Every failure is reported as a fatal status rather than thrown.
 */
using System;
using System.Collections.Generic;
using TwinCAT.Analytics.StorageProvider.ASP_Enum;
using TwinCAT.Analytics.StorageProvider.Storage;
using TwinCAT.Analytics.StorageProvider.Storage.Settings;
using TwinCAT.Analytics.StorageProvider.Settings;
using Logging;
using TwinCAT.Analytics.StorageProvider.StorageCheck.Helper;
using TwinCAT.Analytics.StorageProvider.StorageCheck.Stages;
using TwinCAT.Analytics.StorageProvider.StorageCheck.Stages.Checks;

namespace TwinCAT.Analytics.StorageProvider.StorageCheck.Stores
{
    public class AlyAndCSVFileCheck : StoreCheck
    {
        public AlyAndCSVFileCheck(StorageCheckSettings settings) : base(settings)
        {
        }

        /// <summary>
        /// Returns the root stages; a stage listed in another stage's FollowingStages is nested
        /// under it. With every flag set and isForUI false, the result is [PathLength, PathExists →
        /// (Connect, HasWritePermission, LookForExistingData)].
        /// </summary>
        protected override List<CheckStage> CreateStageHierachy(CheckStages stages, bool isForUI)
        {
            List<CheckStage> firstStages = new List<CheckStage>();

            if (stages.HasFlag(CheckStages.PathLength))
            {
                // PathLength is added before any store is created, so it stays in the result even
                // when store creation fails.
                firstStages.Add(new PathLength_Check(this));
            }

            DataStore store = null;
            // For the UI no store is created and store stays null, so Connect and
            // LookForExistingData are built with a null store.
            if(!isForUI)
            {
                CreateDataStore(out store);
                if (store == null)
                {
                    // After a failed creation only the path-length stage, if it was requested, is
                    // returned. CreateDataStore has already set a fatal status.
                    return firstStages;
                }
            }
            
            if (stages.HasFlag(CheckStages.PathExistance))
            {
                var checkPath = new PathExists_Check(this);
                if (stages.HasFlag(CheckStages.Connect))
                {
                    // Connect, write permission and existing data exist only as followers of the
                    // path-existence stage. When PathExistance is not requested they are left out,
                    // even if their own flags are set.
                    checkPath.FollowingStages.Add(new Connect_Check(this, store));
                }
                if (stages.HasFlag(CheckStages.HasWritePermission))
                {
                    checkPath.FollowingStages.Add(new HasWritePermissions_Check(this));
                }
                if (stages.HasFlag(CheckStages.LookForExistingData))
                {
                    checkPath.FollowingStages.Add(new LookForExistingData_Check(this, store));
                }
                
                firstStages.Add(checkPath);
            }

            return firstStages;
        }

        /// <summary>
        /// Sets store to a DataStore or to null and does not let exceptions escape; every failure
        /// becomes a fatal status.
        /// </summary>
        public void CreateDataStore(out DataStore store)
        {
            try
            {
                LoggingManager.LogLine(new StorageCheckLog("CreateDataStore CsvOrAlyFile", "Getting Settings for -> " + StoreIdentifyer, Severity.Informational, DateTime.Now));
                store = null;
                SetStatusPending("Creating storage instance");
                IDataStore storeObj;
                GetAlyOrCsvStoreBySettings(out storeObj);
                if(storeObj == null)
                {
                    SetStatusFatal("Failed to create store!");
                    return;
                }
                // If the created object is not a DataStore, the cast throws InvalidCastException
                // and the catch below reports the generic fatal message.
                store = (DataStore)storeObj;
                if (store != null)
                {
                    LoggingManager.LogLine(new StorageCheckLog("CreateDataStore CsvOrAlyFile", "Created Store using Settings for -> " + StoreIdentifyer, Severity.Informational, DateTime.Now));
                }
                else
                {
                    SetStatusFatal("Failed to create store using settings");
                }
            }
            catch (Exception)
            {
                store = null;
                SetStatusFatal("Error while creating store!");
            }
        }
        /// <summary>
        /// Fills store with a new storage instance or leaves it null. Each known settings exception
        /// is logged and mapped to its own fatal status text.
        /// </summary>
        private void GetAlyOrCsvStoreBySettings(out IDataStore store)
        {
            store = null;
            string method = "GetAlyOrCsvStoreBySettings";
            try
            {
                string FolderPath;
                SlaveSettings_WithType settings = null;
                // FolderPath is read for both store types before any saved settings are tried. Any
                // exception raised here ends the method in the catch blocks below.
                FolderPath = CheckSettings.GetSettingAsString(StorageCheckSettings.SettingsParams.FolderPath);

                if (CheckSettings.StoreType == eStoreType.AnalyticsFile)
                {
                    try
                    {
                        settings = new AlyFileStorageSettings(CheckSettings.ID);
                        SendStatusForConnectStage("Using existing storage settings", StorageCheckStatus.Pending);
                    }
                    catch(Exception ex)
                    {
                        // Only these two messages are treated as "no saved settings for this ID".
                        // Any other error is rethrown to the outer catch blocks and ends in a
                        // fatal status.
                        if (!ex.Message.Contains("Cannot read StorageSettings with Guid") && !ex.Message.Contains("Error reading SlaveSettings"))
                            throw;
                        SendStatusForConnectStage("Storage does not exist. Using new settings", StorageCheckStatus.Pending);
                        // New settings are built from the store name and the folder path read
                        // above.
                        settings = new AlyFileStorageSettings(StoreName, FolderPath);
                    }
                }
                else if (CheckSettings.StoreType == eStoreType.CSVFile)
                {
                    try
                    {
                        settings = new CsvStorageSettings(CheckSettings.ID);
                        SendStatusForConnectStage("Using existing storage settings", StorageCheckStatus.Pending);
                    }
                    catch (Exception ex)
                    {
                        if (!ex.Message.Contains("Cannot read StorageSettings with Guid") && !ex.Message.Contains("Error reading SlaveSettings"))
                            throw;
                        SendStatusForConnectStage("Storage does not exist. Using new settings", StorageCheckStatus.Pending);
                        settings = new CsvStorageSettings(StoreName, FolderPath);
                    }
                }
                // settings is still null only when StoreType is neither AnalyticsFile nor CSVFile;
                // store then stays null.
                if (settings == null)
                {
                    return;
                }
                // The settings are passed as XML along with a fresh StorageUpdates instance, and
                // the store type is taken from CheckSettings.
                store = DataStore.CreateStorage(CheckSettings.StoreType, settings.GetSettingsXML(), new StorageUpdates());
            }
            catch (EmptySettingsParameterException e)
            {
                LoggingManager.LogLine(new DebugLog(method, "EmptySettingsParameterException thrown for -> " + StoreIdentifyer + " | with message: " + e.Message));
                SetStatusFatal("Empty Parameter Found! " + e.Message);
            }
            catch (MissingSettingsParameterException e)
            {
                LoggingManager.LogLine(new DebugLog(method, "MissingSettingsParameterException thrown for -> " + StoreIdentifyer + " | with message: " + e.Message));
                SetStatusFatal("Missing parameter found!  " + e.Message);
            }
            catch (NullOrWhiteSpaceStringException e)
            {
                LoggingManager.LogLine(new DebugLog(method, "NullOrWhiteSpaceStringException thrown for -> " + StoreIdentifyer + " | with message:  " + e.Message));
                SetStatusFatal("Empty parameter found!  " + e.Message);
            }
            catch (CantParseValueException e)
            {
                LoggingManager.LogLine(new DebugLog(method, "CantParseValueException thrown for -> " + StoreIdentifyer + " | with message:  " + e.Message));
                // The exception message is used unchanged, with null mapped to an empty string.
                SetStatusFatal(e.Message ?? "");
            }
            catch (Exception e)
            {
                LoggingManager.LogLine(new DebugLog(method, "Exception thrown for -> " + StoreIdentifyer + " | with message:  " + e.Message));
                SetStatusFatal(e.Message);
            }
        }
    }
}
