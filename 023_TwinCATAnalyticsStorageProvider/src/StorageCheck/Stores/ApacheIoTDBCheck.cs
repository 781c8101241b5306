/*
 * Checks an Apache IoTDB store by building a tree of check stages. A ping stage can come first and
 * needs no store. Unless the tree is built for the UI, a store is then created from saved or new
 * settings, and the build stops early if that fails. Connect is the root of the remaining checks:
 * existing-data lookup and a write check hang under it, with read and delete under write, and a
 * disconnect stage follows connect at the root level. Settings failures are logged and reported as
 * fatal statuses rather than thrown.
 */
using System;
using System.Collections.Generic;
using Logging;
using TwinCAT.Analytics.StorageProvider.ASP_Enum;
using TwinCAT.Analytics.StorageProvider.Helper.Definitions;
using TwinCAT.Analytics.StorageProvider.Storage;
using TwinCAT.Analytics.StorageProvider.Storage.Settings;
using TwinCAT.Analytics.StorageProvider.Settings;
using TwinCAT.Analytics.StorageProvider.StorageCheck.Helper;
using TwinCAT.Analytics.StorageProvider.StorageCheck.Stages;
using TwinCAT.Analytics.StorageProvider.StorageCheck.Stages.Checks;

namespace TwinCAT.Analytics.StorageProvider.StorageCheck.Stores
{
    public class ApacheIoTDBCheck : StoreCheck
    {
        public ApacheIoTDBCheck(StorageCheckSettings settings) : base(settings)
        {
        }

        /// <summary>
        /// With every flag set and isForUI false, the result is [Ping, Connect →
        /// (LookForExistingData, DatabaseWrite → (DatabaseRead, DatabaseDelete)), Disconnect].
        /// </summary>
        protected override List<CheckStage> CreateStageHierachy(CheckStages stages, bool isForUI)
        {
            List<CheckStage> firstStages = new List<CheckStage>();
            if (stages.HasFlag(CheckStages.Ping))
            {
                firstStages.Add(new Ping_Check(this));
            }

            DataStore store = null;
            if (!isForUI)
            {
                CreateDataStore(out store);
                if (store == null)
                {
                    // Only Ping, if it was requested, survives a failed store creation; the fatal
                    // status is already set.
                    return firstStages;
                }
            }

            if (stages.HasFlag(CheckStages.Connect))
            {
                var checkConnect = new Connect_Check(this, store);
                if (stages.HasFlag(CheckStages.LookForExistingData))
                {
                    checkConnect.FollowingStages.Add(new LookForExistingData_Check(this, store));
                }
                if (stages.HasFlag(CheckStages.DatabaseWrite))
                {
                    var checkWrite = new DatabaseWrite_Check(this, store);
                    // Read and delete are nested under write, so they are left out when
                    // DatabaseWrite is not requested.
                    if (stages.HasFlag(CheckStages.DatabaseRead))
                    {
                            checkWrite.FollowingStages.Add(new DatabaseRead_Check(this, store));
                    }
                    if (stages.HasFlag(CheckStages.DatabaseDelete))
                    {
                        checkWrite.FollowingStages.Add(new DatabaseDelete_Check(this, store));
                    }

                    checkConnect.FollowingStages.Add(checkWrite);
                }
                firstStages.Add(checkConnect);
                // Disconnect is a root stage added directly after Connect, only when Connect is
                // requested, and it uses the same store instance.
                firstStages.Add(new Disconnect_Check(this, store));
            }

            return firstStages;
        }
        /// <summary>
        /// Same contract as the file-store check: store ends as a DataStore or null, and every
        /// failure becomes a fatal status.
        /// </summary>
        public void CreateDataStore(out DataStore store)
        {
            try
            {
                LoggingManager.LogLine(new StorageCheckLog("CreateDataStore IoTDB", "Getting Settings for -> " + StoreIdentifyer, Severity.Informational, DateTime.Now));
                store = null;
                SetStatusPending("Creating storage instance");
                IDataStore storeObj;
                GetIoTDBStoreBySettings(out storeObj);
                if (storeObj == null)
                {
                    SetStatusFatal("Failed to create store!");
                    return;
                }
                // A created object that is not a DataStore makes the cast throw, and the catch
                // below reports the generic message.
                store = (DataStore)storeObj;
                if (store != null)
                {
                    LoggingManager.LogLine(new StorageCheckLog("CreateDataStore IoTDB", "Created Store using Settings for -> " + StoreIdentifyer, Severity.Informational, DateTime.Now));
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
        private void GetIoTDBStoreBySettings(out IDataStore store)
        {
            store = null;
            string method = "GetIoTDBStoreBySettings";
            string Host;
            int Port;
            string Username;
            string Password;
            int PoolSize = 8;
            try
            {
                // All connection parameters are read before saved settings are tried. An exception
                // while reading Host, Port, Username, Password or PoolSize ends the method in the
                // catch blocks below.
                Host = CheckSettings.GetSettingAsString(StorageCheckSettings.SettingsParams.Host);
                Port = CheckSettings.GetSettingAsInt(StorageCheckSettings.SettingsParams.Port);
                Username = CheckSettings.GetSettingAsString(StorageCheckSettings.SettingsParams.Username);
                Password = CheckSettings.GetSettingAsString(StorageCheckSettings.SettingsParams.Password);
                PoolSize = CheckSettings.GetSettingAsInt(StorageCheckSettings.SettingsParams.PoolSize);

                ApacheIoTDBStorageSettings settings = null;
                try
                {
                    settings = new ApacheIoTDBStorageSettings(CheckSettings.ID);
                    SendStatusForConnectStage("Using existing storage settings", StorageCheckStatus.Pending);
                }
                catch (Exception ex)
                {
                    // Only these two messages count as "no saved settings for this ID"; any other
                    // error goes on to the outer catch blocks.
                    if (!ex.Message.Contains("Cannot read StorageSettings with Guid") && !ex.Message.Contains("Error reading SlaveSettings"))
                        throw;
                    SendStatusForConnectStage("Storage does not exist. Using new settings", StorageCheckStatus.Pending);
                    // The values read above are used only on this path; when saved settings load,
                    // they are ignored.
                    settings = new ApacheIoTDBStorageSettings(Host, Port, Username, Password, PoolSize);
                }

                if (settings == null)
                {
                    return;
                }
                // The store type is fixed to Apache_IoTDB here rather than taken from
                // CheckSettings.
                store = DataStore.CreateStorage(eStoreType.Apache_IoTDB, settings.GetSettingsXML(), new StorageUpdates());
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
