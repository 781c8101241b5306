/*
 * Checks an Azure Blob store by building a tree of check stages around one store instance. Unless
 * the tree is built for the UI, the store is created first, and a failure returns an empty list.
 * Connect is the root, with existing-data lookup and a write check under it, and read and delete
 * under write. A disconnect stage follows connect at the root level. Settings for the check's ID
 * are reused when they can be read; otherwise new ones are built from the container name,
 * connection string and TLS setting.
 */
using System;
using System.Collections.Generic;
using System.Net;
using Logging;
using TwinCAT.Analytics.StorageProvider.ASP_Enum;
using TwinCAT.Analytics.StorageProvider.Storage;
using TwinCAT.Analytics.StorageProvider.Storage.Settings;
using TwinCAT.Analytics.StorageProvider.Settings;
using TwinCAT.Analytics.StorageProvider.StorageCheck.Helper;
using TwinCAT.Analytics.StorageProvider.StorageCheck.Stages;
using TwinCAT.Analytics.StorageProvider.StorageCheck.Stages.Checks;

namespace TwinCAT.Analytics.StorageProvider.StorageCheck.Stores
{
    public class AzureBlobCheck : StoreCheck
    {
        public AzureBlobCheck(StorageCheckSettings settings) : base(settings)
        {
        }

        /// <summary>
        /// With every flag set and isForUI false, the result is [Connect → (LookForExistingData,
        /// DatabaseWrite → (DatabaseRead, DatabaseDelete)), Disconnect].
        /// </summary>
        protected override List<CheckStage> CreateStageHierachy(CheckStages stages, bool isForUI)
        {
            List<CheckStage> firstStages = new List<CheckStage>();

            DataStore store = null;
            if (!isForUI)
            {
                CreateDataStore(out store);
                if (store == null)
                {
                    // No stage here works without a store, so a failed creation gives an empty
                    // list.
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
                    // Read and delete depend on the write stage and are left out when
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
                // Disconnect is added only together with Connect, as the next root stage, and
                // shares the same store.
                firstStages.Add(new Disconnect_Check(this, store));
            }

            return firstStages;
        }

        /// <summary>
        /// Sets store to a DataStore or to null; exceptions are turned into a fatal status instead
        /// of escaping.
        /// </summary>
        public void CreateDataStore(out DataStore store)
        {
            try
            {
                LoggingManager.LogLine(new StorageCheckLog("CheckAzureBlobAsync", "Getting Settings for -> " + StoreIdentifyer, Severity.Informational, DateTime.Now));
                store = null;
                // Progress is reported through the connect stage here, whereas the other store
                // checks call SetStatusPending.
                SendStatusForConnectStage("Creating storage instance", StorageCheckStatus.Pending);

                IDataStore storeObj;
                GetAzureBlobStoreBySettings(out storeObj);
                if (storeObj == null)
                {
                    // No further status is set here, because GetAzureBlobStoreBySettings sets a
                    // fatal status for every exception it catches.
                    return;
                }
                // A created object that is not a DataStore makes the cast throw, and the catch
                // below reports the generic message.
                store = (DataStore)storeObj;
                if (store != null)
                {
                    LoggingManager.LogLine(new StorageCheckLog("CheckAzureBlobAsync", "Created Store for -> " + StoreIdentifyer, Severity.Informational, DateTime.Now));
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

        private void GetAzureBlobStoreBySettings(out IDataStore store)
        {
            store = null;
            string method = "GetAzureBlobStoreBySettings";
            string ContainerName, Connectionstring;
            // The initial Tls11 never reaches the settings: GetTlsTypeSetting either replaces it
            // or throws, which ends the method.
            SecurityProtocolType TlsTypeSetting = SecurityProtocolType.Tls11;
            try
            {
                // Container name, connection string and TLS type are read before saved settings
                // are tried, so an exception from any of them ends the method in the catch blocks
                // below.
                ContainerName = CheckSettings.GetSettingAsString(StorageCheckSettings.SettingsParams.ContainerName);
                Connectionstring = CheckSettings.GetSettingAsString(StorageCheckSettings.SettingsParams.AzureConnectionString);
                TlsTypeSetting = CheckSettings.GetTlsTypeSetting();

                AzureStorageSettings settings = null;
                try
                {
                    settings = new AzureStorageSettings(CheckSettings.ID);
                    SendStatusForConnectStage("Using existing storage settings", StorageCheckStatus.Pending);
                }
                catch(Exception ex)
                {
                    // Only these two messages count as "no saved settings for this ID"; any other
                    // error is rethrown to the outer catch blocks.
                    if (!ex.Message.Contains("Cannot read StorageSettings with Guid") && !ex.Message.Contains("Error reading SlaveSettings"))
                        throw;
                    SendStatusForConnectStage("Storage does not exist. Using new settings", StorageCheckStatus.Pending);
                    // New settings use the values read above; they are ignored when saved settings
                    // load.
                    settings = new AzureStorageSettings(ContainerName, Connectionstring, TlsTypeSetting);
                }

                if(settings == null)
                {
                    return;
                }
                // The store type is fixed to AzureBlob, and the settings are passed as XML with a
                // fresh StorageUpdates instance.
                store = DataStore.CreateStorage(eStoreType.AzureBlob, settings.GetSettingsXML(), new StorageUpdates()); 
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
