/*
 * Runs the console operations for the storage provider. ExecuteFunction maps a numeric menu choice
 * to a prompt step, whose out parameters feed a step that saves or prints provider, MQTT
 * sub-broker or storage settings; brokers and storages are files named by their GUID, and the
 * ASPConfigSettings_V2 record names the host broker and master storage. Service control uses
 * ServiceController on Windows and the `service` command elsewhere. An import collects a source
 * path, a target storage and metadata, runs a DataImportToolHandler whose events update shared
 * flags and a progress display, then asks the provider over MQTT to reload the target.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using TwinCAT.Analytics.StorageProvider.Communication.Client;
using TwinCAT.Analytics.StorageProvider.DataImport;
using TwinCAT.Analytics.StorageProvider.Settings;
using TwinCAT.IoT.Communication;
using TwinCAT.IoT.Communication.File;
using TwinCAT.IoT.Communication.Stream;
using TwinCAT.IoT.MQTT;

namespace TwinCAT.Analytics.StorageProvider.Client
{
    /// <summary>
    /// Settings operations keep nothing between calls and go straight to the stored files. Only the
    /// import fields below carry state, and StartImport resets them when it finishes so the same
    /// instance can run another import.
    /// </summary>
    internal class Functions_Server
    {
        /// <summary>
        /// Service name used both for the Windows ServiceController and as the first argument of
        /// the `service` command on other platforms.
        /// </summary>
        private const String ServiceName = "TcAnalyticsStorageProvider";
        /// <summary>
        /// Set by either error handler or by an Error status event. It is one of the three flags
        /// that end the wait loop in StartImport, which turns it into return code 1.
        /// </summary>
        private bool hasImportErrorOccurred = false;
        /// <summary>
        /// Set only by a Done status event; it ends StartImport's wait loop with return code 0
        /// unless an error flag was also raised.
        /// </summary>
        private bool isImportDone = false;
        /// <summary>
        /// Set only when the handler reports a Cancel status. Pressing C cancels through a separate
        /// path in StartImport that does not set this flag.
        /// </summary>
        private bool isImportCanceled = false;
        /// <summary>
        /// Last accepted percentage. DataImport_ProgressChanged drops any lower value, so the bar
        /// never moves backwards; StartImport resets it to 0 after each import.
        /// </summary>
        private int currentProgress = 0;
        /// <summary>
        /// Handler for the running import, replaced on every StartImport call. The error handlers
        /// also use it to unsubscribe and cancel.
        /// </summary>
        private DataImportToolHandler dataImport = null;
        /// <summary>
        /// Latest non-debug message, shown on the status line of the progress display.
        /// </summary>
        private string currentMessage = "";
        /// <summary>
        /// Status text shown after the percentage: the name of the last status event, or Cancel
        /// when the user stops the import.
        /// </summary>
        private string currentStatus = "";
        /// <summary>
        /// Its length decides how many spaces UpdateProgressBar appends, so a shorter new message
        /// fully covers the old one.
        /// </summary>
        private string prevMessage = "";  // Variable zum Speichern der vorherigen Nachricht
        /// <summary>
        /// Holds the padded progress line, so each redraw pads to at least the width of the
        /// previous one.
        /// </summary>
        private string prevProgressbar = "";  // Variable zum Speichern des vorherigen Progressbars
        /// <summary>
        /// Guards UpdateProgressBar so that field reads and console writes from different callers
        /// do not interleave.
        /// </summary>
        private Object objLock = new Object();

        public Functions_Server() { }

        /// <summary>
        /// Values that match no case fall through the switch and do nothing. Several cases pair a
        /// prompt method, which returns its values through out parameters, with a method that saves
        /// them, so nothing is written until the prompts are finished.
        /// </summary>
        public void ExecuteFunction(Int32 functionID)
        {

            switch (functionID)
            {
                case 1: //Insert local Provider Settings
                    // The current configuration is read first so its topic and comment can be
                    // offered in the prompts and its provider GUID kept. This read also creates or
                    // migrates the configuration file if needed.
                    var localProvSetting = ReadASPConfigSettings();
                    InsertProviderSettings(localProvSetting, out String providerMainTopic, out String providerComment, out Guid providerGuid, out bool traceEventLog, out bool debugLog, out Guid masterBroker, out Guid masterStorage);
                    CreateLocalProviderConfig(providerMainTopic, providerComment, providerGuid, traceEventLog, debugLog, masterBroker, masterStorage);
                    break;
                case 2: //Read local Provider Settings
                    ReadLocalProviderConfig();
                    break;
                case 10: //Add broker settings
                    InsertBrokerSettings(out String alias, out TwinCAT.IoT.MQTT.ConnectionSettings connSetting);
                    CreateBrokerConfig(alias, connSetting);
                    break;
                case 11: //Read broker settings
                    ReadBrokerConfigs();
                    break;
                case 12: //Set master broker
                    // When no broker file exists, SelectBroker returns Guid.Empty without
                    // prompting, and that value is passed on as the new host.
                    SelectBroker(out Guid brokerGuid);
                    SetHostBroker(brokerGuid);
                    break;
                case 13: //Delete broker settings
                    // DeleteBroker itself refuses the deletion if the chosen GUID is the current
                    // host broker.
                    SelectBroker(out Guid brokerGuid2);
                    DeleteBroker(brokerGuid2);
                    break;
                case 20: //Add storage settings
                    // A storage type choice outside 1 to 8 yields null, which skips saving.
                    InsertStorageSettings(out TwinCAT.Analytics.StorageProvider.Settings.SlaveSettings setting);
                    if (setting != null)
                        CreateStorageConfig(setting);
                    break;
                case 21: //Read storage config
                    ReadStorageConfigs();
                    break;
                case 22: //Set master storage
                    // As with brokers, Guid.Empty arrives here when no storage can be read.
                    SelectStorage(out Guid storageGuid);
                    SetMasterStorage(storageGuid);
                    break;
                case 23: //Delete storage settings
                    SelectStorage(out Guid storageGuid2);
                    DeleteStorage(storageGuid2);
                    break;
                // Service control cases; failures are printed to the console, not thrown.
                case 30: 
                    StartProviderService();
                    break;
                case 31: 
                    StopProviderService();
                    break;
                case 32: 
                    ProviderServiceStatus();
                    break;
                // An OperationCanceledException from backing out of the first metadata step is not
                // caught here and leaves ExecuteFunction.
                case 40:
                    DataImport();
                    break;
            }
        }

        /// <summary>
        /// Builds a new ASPConfigSettings_V2 from the given values and saves it. Any stored field
        /// not set here takes whatever the parameterless constructor gives it, not its previous
        /// value.
        /// </summary>
        internal void CreateLocalProviderConfig(String providerMainTopic, String providerComment, System.Guid providerGuid, bool traceEventLog, bool debugLog, System.Guid brokerGuid, System.Guid storageGuid)
        {
            ASPConfigSettings_V2 settings = new ASPConfigSettings_V2();
            settings.ProviderSettings.ProviderMainTopic = providerMainTopic;
            settings.ProviderSettings.ProviderComment = providerComment;
            settings.ProviderSettings.ProviderGuid = providerGuid;
            settings.ProviderSettings.TraceEventLogs = traceEventLog;
            settings.ProviderSettings.DebugLog = debugLog;
            settings.MQTTBrokerGuid = brokerGuid;
            settings.StorageGuid = storageGuid;
            settings.Save();
            Output.InfoToConsole("Configuration successfully saved!");
        }

        /// <summary>
        /// Prints the stored provider configuration. Reading it through ReadASPConfigSettings may
        /// create or migrate the file as a side effect.
        /// </summary>
        internal void ReadLocalProviderConfig()
        {
            var settings = ReadASPConfigSettings();

            Output.TextToConsole("#################################### Analytics Storage Provider Configuration ######################################", true);
            Output.InfoToConsole("Analytics Storage Provider Settings:");
            Output.TextToConsole("   MainTopic => \"" + settings.ProviderSettings.ProviderMainTopic + "\"");
            Output.TextToConsole("   Comment => \"" + settings.ProviderSettings.ProviderComment + "\"");
            Output.TextToConsole("   ProviderGuid => \"" + settings.ProviderSettings.ProviderGuid + "\"");
            Output.TextToConsole("   Master Storage => \"" + settings.StorageGuid + "\"");
            Output.TextToConsole("   Master Broker => \"" + settings.MQTTBrokerGuid + "\"");
            Output.TextToConsole("   Trace To EventLog => \"" + settings.ProviderSettings.TraceEventLogs + "\"");
            Output.TextToConsole("   Additional Debug Log => \"" + settings.ProviderSettings.DebugLog + "\"");
            Output.TextToConsole("");
        }

        /// <summary>
        /// Saves the new broker, then builds a second instance from the new GUID string and prints
        /// that instance instead of newBroker. Returns newBroker's GUID.
        /// </summary>
        internal Guid CreateBrokerConfig(string alias, TwinCAT.IoT.MQTT.ConnectionSettings connSetting)
        {
            var newBroker = new ASPMqttConnectionSettings(alias,connSetting);
            
            newBroker.Save();
            Output.TextToConsole("New SubBroker Configuration saved", true);
            var curBrokerSettings = new ASPMqttConnectionSettings(newBroker.BrokerGuid.ToString(),0,0,0);

            BrokerConfigOutput(curBrokerSettings);
            return newBroker.BrokerGuid;
        }

        internal void ReadBrokerConfigs()
        {
            Output.TextToConsole("############################### Analytics Storage Provider SubBroker Configuration #################################", true);
            // Each entry from ReadBroker is printed in the same layout used after creating a
            // broker.
            foreach (var brokerSetting in ASPMqttConnectionSettings.ReadBroker())
            {
                BrokerConfigOutput(brokerSetting);
            }
        }

        /// <summary>
        /// Moves the host role. The broker currently named in the configuration gets IsMaster
        /// cleared and the chosen one gets it set, each saved to its own file; only then is
        /// MQTTBrokerGuid in the configuration updated. Choosing the current host returns before
        /// anything is written.
        /// </summary>
        internal void SetHostBroker(System.Guid brokerGuid)
        {
            var aspSettings = ReadASPConfigSettings();
            if (brokerGuid == aspSettings.MQTTBrokerGuid) return;

            foreach (var brokerSetting in ASPMqttConnectionSettings.ReadBroker())
            {
                // Brokers that match neither GUID are left untouched. If brokerGuid matches no
                // file, the old host is still cleared and the configuration still points to
                // brokerGuid.
                if (brokerSetting.BrokerGuid == aspSettings.MQTTBrokerGuid)
                {
                    brokerSetting.IsMaster = false;
                    brokerSetting.Save();
                }
                else if(brokerSetting.BrokerGuid == brokerGuid)
                {
                    brokerSetting.IsMaster = true;
                    brokerSetting.Save();
                }
            }
            aspSettings.MQTTBrokerGuid = brokerGuid;
            aspSettings.Save();
            Output.InfoToConsole("Configuration successfully saved!");
        }

        /// <summary>
        /// Refuses to delete the host broker. Otherwise it removes the file named by the GUID in
        /// the broker folder; a GUID with no file is passed over without a message.
        /// </summary>
        internal void DeleteBroker(System.Guid brokerGuid)
        {
            if(ReadASPConfigSettings().MQTTBrokerGuid == brokerGuid)
            {
                Output.WarningToConsole("Message Broker Config can't be deleted! Config is defined as Host Message Broker.");
                return;
            }
            if (System.IO.File.Exists(System.IO.Path.Combine(TwinCAT.Analytics.StorageProvider.Settings.ASPMqttConnectionSettings.sBrokerFolderPath,brokerGuid.ToString())))
            {
                System.IO.File.Delete(System.IO.Path.Combine(TwinCAT.Analytics.StorageProvider.Settings.ASPMqttConnectionSettings.sBrokerFolderPath,brokerGuid.ToString()));
            }
        }

        /// <summary>
        /// Saves the setting, then reloads it as its concrete type through ReadStorage, prints the
        /// reloaded copy and returns that copy's GUID.
        /// </summary>
        internal Guid CreateStorageConfig(TwinCAT.Analytics.StorageProvider.Settings.SlaveSettings setting)
        {
            setting.Save();
            Output.TextToConsole("New Storage Configuration saved", true);
            TwinCAT.Analytics.StorageProvider.Settings.SlaveSettings readSetting = ReadStorage(setting.StorageInfos.DataStorageType, setting.StorageInfos.StorageGUID);

            StorageConfigOutput(readSetting);
            return readSetting.StorageInfos.StorageGUID;
        }

        internal void ReadStorageConfigs()
        {
            Output.TextToConsole("############################### Analytics Storage Provider Storage Configuration #################################", true);
            foreach (var storageSetting in ReadStorages())
            {
                StorageConfigOutput(storageSetting);
            }
        }

        /// <summary>
        /// Only StorageGuid in the configuration changes. Unlike SetHostBroker, no flag in the
        /// storage files is updated, and the GUID is not checked against the existing storages.
        /// </summary>
        internal void SetMasterStorage(System.Guid storageGuid)
        {
            var aspSettings = ReadASPConfigSettings();

            aspSettings.StorageGuid = storageGuid;
            aspSettings.Save();
            Output.InfoToConsole("Configuration successfully saved!");
        }

        /// <summary>
        /// Same rule as DeleteBroker: the current master storage cannot be deleted, and a missing
        /// file is skipped without a message.
        /// </summary>
        internal void DeleteStorage(System.Guid storageGuid)
        {
            if (ReadASPConfigSettings().StorageGuid == storageGuid)
            {
                Output.WarningToConsole("Storage Config can't be deleted! Config is defined as Master Storage.");
                return;
            }
            if (System.IO.File.Exists(System.IO.Path.Combine(TwinCAT.Analytics.StorageProvider.Settings.SlaveSettings.StorageFolderPath, storageGuid.ToString())))
            {
                System.IO.File.Delete(System.IO.Path.Combine(TwinCAT.Analytics.StorageProvider.Settings.SlaveSettings.StorageFolderPath, storageGuid.ToString()));
            }
        }

        /// <summary>
        /// On Windows, Start only sends the request, so CheckServiceStatus polls until Running or
        /// 10 seconds pass. Elsewhere the `service` command runs with the name and 'start', and the
        /// call blocks until that process exits; its exit code is not read. Any exception is
        /// printed together with the administrator hint.
        /// </summary>
        internal void StartProviderService()
        {
            try
            {
                Output.TextToConsole("Start service \"" + ServiceName + "\"... ", false, false);

                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    using (ServiceController sc = new ServiceController(ServiceName))
                    {
                        sc.Start();
                        CheckServiceStatus(10, sc, ServiceControllerStatus.Running);
                    }
                }
                else
                {
                    using (System.Diagnostics.Process p = new System.Diagnostics.Process())
                    {
                        p.StartInfo =
                            new System.Diagnostics.ProcessStartInfo("service", ServiceName + " start");
                        p.Start();

                        // this will wait until it's done.
                        p.WaitForExit();
                    }
                }
            }
            catch (Exception ex)
            {
                Output.ExceptionToConsole(ex);
                Output.TextToConsole("Hint: Run this client as Administrator.", true);
            }
        }

        /// <summary>
        /// Mirror of StartProviderService. On Windows it calls Stop and polls up to 10 seconds for
        /// Stopped; elsewhere it runs `service` with 'stop' and waits for the process to exit.
        /// </summary>
        internal void StopProviderService()
        {
            try
            {
                Output.TextToConsole("Stop service \"" + ServiceName + "\"... ", false, false);

                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    using (ServiceController sc = new ServiceController(ServiceName))
                    {
                        sc.Stop();
                        CheckServiceStatus(10, sc, ServiceControllerStatus.Stopped);
                    }
                }
                else
                {
                    using (System.Diagnostics.Process p = new System.Diagnostics.Process())
                    {
                        p.StartInfo = new System.Diagnostics.ProcessStartInfo("service",ServiceName + " stop");
                        p.Start();

                        // this will wait until it's done.
                        p.WaitForExit();
                    }
                }
            }
            catch (Exception ex)
            {
                Output.ExceptionToConsole(ex);
                Output.TextToConsole("Hint: Run this client as Administrator.", true);
            }
        }

        /// <summary>
        /// Windows reads the status once, with no polling. Elsewhere the start info sets no
        /// redirection, so the output of `service ... status` appears in the same console.
        /// </summary>
        internal void ProviderServiceStatus()
        {
            try
            {
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    using (ServiceController sc = new ServiceController(ServiceName))
                    {
                        Output.TextToConsole("Service \"" + ServiceName + "\" status: " + sc.Status.ToString(), true);
                    }
                }
                else
                {
                    using (System.Diagnostics.Process p = new System.Diagnostics.Process())
                    {
                        p.StartInfo =
                            new System.Diagnostics.ProcessStartInfo("service", ServiceName + " status");
                        p.Start();

                        // this will wait until it's done.
                        p.WaitForExit();
                    }
                }
            }
            catch (Exception ex)
            {
                Output.ExceptionToConsole(ex);
            }
        }

        #region private

        /// <summary>
        /// Inserts the provider settings.
        /// </summary>
        private void InsertProviderSettings(ASPConfigSettings_V2 localProvSetting, out string providerMainTopic, out string providerComment, out Guid providerGuid, out bool traceEventLog, out bool debugLog, out Guid brokerGuid, out Guid storageGuid)
        {
            providerMainTopic = "";
            providerComment = "";
            providerGuid = Guid.Empty;
            traceEventLog = false;
            debugLog = false;

            Output.TextToConsole("");


            Output.InfoToConsole( "Analytics Storage Provider Settings:");
            providerMainTopic = Output.InputString("Please enter Provider Main Topic", "", false, localProvSetting.ProviderSettings.ProviderMainTopic);
            providerComment = Output.InputString( "Please enter Provider Comment", "", false, localProvSetting.ProviderSettings.ProviderComment);
            // The provider GUID is not asked for. It is carried over from the loaded
            // configuration, so the provider keeps its identity across edits.
            providerGuid = localProvSetting.ProviderSettings.ProviderGuid;
            // These yes/no questions are asked fresh each time; the current TraceEventLogs and
            // DebugLog values are not passed to the prompt.
            traceEventLog = Output.InputChoiceYesNo("Trace to EventLog");
            debugLog = Output.InputChoiceYesNo("Additional Debug Log");
            Output.TextToConsole("");

            //Get SubBroker
            SelectBroker(out brokerGuid);
            Output.TextToConsole("");

            //Get Storage
            SelectStorage(out storageGuid);
        }

        /// <summary>
        /// Inserts the broker settings for Mqtt.
        /// </summary>
        /// <param name="alias"></param>
        /// <param name="connSetting"></param>
        private void InsertBrokerSettings(out String alias, out TwinCAT.IoT.MQTT.ConnectionSettings connSetting)
        {
            // The alias comes from its own prompt. The connection details come from the shared
            // HelperConsoleUI routine.
            alias = Output.InputString("Please enter SubBroker alias","",false,"");

            HelperConsoleUI.InsertConnectionSettings(out String mainBroker, out int brokerPort, out String user, out String password, out string ca, out string cert, out string key, out string keypwd);

            connSetting = new TwinCAT.IoT.MQTT.ConnectionSettings();
            connSetting.Broker = mainBroker;
            connSetting.BrokerPort = brokerPort;
            connSetting.UserID = user;
            connSetting.Password = password;
            // The TCP buffer size is not asked for; it is always set from the provider's standard
            // constant.
            connSetting.TcpBufferSize = ASPMqttConnectionSettings.nStandard_ASP_TcpBufferSize;
            connSetting.CA_Certificate = ca;
            connSetting.Cert_Certificate = cert;
            connSetting.Key_Certificate = key;
            connSetting.Key_Pwd = keypwd;
        }

        /// <summary>
        /// SelectBroker
        /// </summary>
        /// <param name="brokerGuid"></param>
        private void SelectBroker(out Guid brokerGuid)
        {
            // Guid.Empty remains the result when no broker file exists, and the user is then not
            // prompted at all.
            brokerGuid = Guid.Empty;
            Output.InfoToConsole("Select master MQTT Broker:");
            var mqttBrokers = ASPMqttConnectionSettings.ReadBroker().ToList();
            if (mqttBrokers.Count > 0)
            {
                int i = 0;
                foreach (var broker in mqttBrokers)
                {
                    // Entries are numbered from 1 by pre-incrementing i, matching the x - 1 index
                    // used below.
                    Output.TextToConsole("  (" + (++i) + ") - " + broker.Alias + " [" + broker.ToString() + "]");
                }

                // Prompts again until the number lies within 1..Count. Example with three brokers:
                // 0 or 4 asks again, and 2 selects mqttBrokers[1].
                int x = Output.InputChoiceInt("Please choose id from mqtt broker");
                while (x < 1 || x > mqttBrokers.Count)
                    x = Output.InputChoiceInt("Please choose id from mqtt broker");
                brokerGuid = mqttBrokers[x - 1].BrokerGuid;
            }
        }

        /// <summary>
        /// Configs the output. for a broker
        /// </summary>
        /// <param name="broker">The broker setting.</param>
        private void BrokerConfigOutput(TwinCAT.Analytics.StorageProvider.Settings.ASPMqttConnectionSettings broker)
        {
            // Certificate paths are printed only when WithCertificates is true; this method prints
            // no password.
            Output.InfoToConsole("Mqtt SubBroker Setting: " + broker.Alias);
            Output.TextToConsole("   BrokerGuid => \"" + broker.BrokerGuid + "\"");
            Output.TextToConsole("   IsMaster => \"" + broker.IsMaster + "\"");
            Output.TextToConsole("   ConnectionSettings:");
            Output.TextToConsole("      Broker => \"" + broker.Broker + "\"");
            Output.TextToConsole("      Port => \"" + broker.BrokerPort + "\"");
            Output.TextToConsole("      User => \"" + broker.UserID + "\"");
            Output.TextToConsole("      WithCertificates => \"" + broker.WithCertificates + "\"");
            if (broker.WithCertificates)
            {
                Output.TextToConsole("      CA => \"" + broker.CA_Certificate + "\"");
                Output.TextToConsole("      Cert => \"" + broker.Cert_Certificate + "\"");
                Output.TextToConsole("      Key => \"" + broker.Key_Certificate + "\"");
            }
            Output.TextToConsole("");
        }

        /// <summary>
        /// Inserts the storage settings.
        /// </summary>
        private void InsertStorageSettings(out TwinCAT.Analytics.StorageProvider.Settings.SlaveSettings setting)
        {
            //Values
            setting = null;
            // Every storage field starts as null, zero or -1, and only the fields the chosen type
            // asks for are filled. Each type's factory receives only the values it uses.
            String strName = null;
            String strComment = null;  //optional
            String strSQLServer = null;
            String strSQLDatabase = null;
            String strSQLUserID = null;
            String strSQLPwd = null;
            int nMaxDuration = 0;
            long nMaxWriteLen = 0;
            int nFileSizeThresholdBytes = 0;
            int decimalPlaces = -1;
            String timestampFormat = null;
            String encoding = null;
            String arrayMode = null;
            String folderPath = null;
            String strOrganisation = null;
            String strBucket = null;
            String strToken = null;
            String containerName = null;
            String azureConnString = null;
            System.Net.SecurityProtocolType tlsType = System.Net.SecurityProtocolType.Tls;
            String strHostPort = null;


            Output.TextToConsole("");
            Output.InfoToConsole("Storage Settings:");
            Output.TextToConsole("  (1) - ANALYTICS FILE");
            Output.TextToConsole("  (2) - CSV FILE");
            Output.TextToConsole("  (3) - MSSQL PLAIN");
            Output.TextToConsole("  (4) - INFLUXDB");
            Output.TextToConsole("  (5) - MSSQL BINARY");
            Output.TextToConsole("  (6) - AZURE BLOB");
            Output.TextToConsole("  (7) - POSTGRESQL");
            Output.TextToConsole("  (8) - APACHE IOTDB");
            // The prompts depend on the chosen type; each case ends by passing its values to the
            // matching CreateStorageSettings_ method.
            switch(Output.InputChoiceInt("Please choose id from storage type"))
            {
                case 1: //ANALYTICS FILE
                    strName = Output.InputString("Please enter Storage Name", "ANALYTICS FILE", false);
                    strComment = Output.InputString("Please enter Storage Comment", "ANALYTICS FILE", false);
                    folderPath = Output.InputString("Please enter Folder Path", "ANALYTICS FILE", false);
                    nMaxDuration = Output.InputInt("Please enter Max Duration per \"tay\" file in seconds", "ANALYTICS FILE", "120");
                    // The prompt names -1 as unlimited; the value goes to the factory's
                    // fileSizeThresholdMB parameter as entered.
                    nFileSizeThresholdBytes = Output.InputInt("Please enter File Size Threshold per \"tay\" file in MB (-1 = unlimited)", "ANALYTICS FILE", "-1");
                    setting = CreateStorageSettings_AlyFile(strName, strComment, folderPath, nMaxDuration, nFileSizeThresholdBytes);
                    break;
                case 2: //CSV FILE
                    strName = Output.InputString("Please enter Storage Name", "CSV FILE", false);
                    strComment = Output.InputString("Please enter Storage Comment", "CSV FILE", false);
                    folderPath = Output.InputString("Please enter Folder Path", "CSV FILE", false);
                    nMaxDuration = Output.InputInt("Please enter Max Duration per \"csv\" file in seconds", "CSV FILE", "120");
                    nFileSizeThresholdBytes = Output.InputInt("Please enter File Size Threshold per \"csv\" file in MB (-1 = unlimited)", "CSV FILE", "-1");
                    decimalPlaces = Output.InputInt("Please enter Decimal Places for for floatingpoint values", "CSV FILE", "-1");
                    timestampFormat = Output.InputString("Please enter Timestamp Format", "CSV FILE", false, "dd.MM.yyyy HH:mm:ss.fff z");

                    Output.TextToConsole("  (1) - ANSI");
                    Output.TextToConsole("  (2) - UTF8");
                    Output.TextToConsole("  (3) - UTF16");
                    
                    // A choice other than 1, 2 or 3 leaves encoding null, and the setting is still
                    // created with that value.
                    switch (Output.InputChoiceInt("Please choose Encoding", "CSV FILE"))
                    {
                        case 1:
                            encoding = "ANSI";
                            break;
                        case 2:
                            encoding = "UTF8";
                            break;
                        case 3:
                            encoding = "UTF16";
                            break;
                    }

                    Output.TextToConsole("  (1) - Single");
                    Output.TextToConsole("  (2) - Grouped");
                    // Likewise, a choice other than 1 or 2 leaves arrayMode null.
                    switch (Output.InputChoiceInt("Please choose Array Mode", "CSV FILE"))
                    {
                        case 1:
                            arrayMode = "Single";
                            break;
                        case 2:
                            arrayMode = "Grouped";
                            break;
                    }

                    setting = CreateStorageSettings_CsvFile(strName, strComment, folderPath, nMaxDuration, nFileSizeThresholdBytes, decimalPlaces, timestampFormat, encoding, arrayMode);
                    break;
                case 3: //MSSQL PLAIN
                    strName = Output.InputString("Please enter Storage Name", "MSSQL PLAIN", false);
                    strComment = Output.InputString("Please enter Storage Comment", "MSSQL PLAIN", false);
                    strSQLServer = Output.InputString("Please enter SQL Server", "MSSQL PLAIN", false);
                    strSQLDatabase = Output.InputString("Please enter SQL Database", "MSSQL PLAIN", false);
                    strSQLUserID = Output.InputString("Please enter SQL UserID", "MSSQL PLAIN", false);
                    strSQLPwd = Output.InputString("Please enter SQL Password", "MSSQL PLAIN", true);
                    nMaxWriteLen = Output.InputInt64("Please enter Max Write Length in bytes", "MSSQL PLAIN", "1024");
                    setting = CreateStorageSettings_MsSQLPlain(strName, strComment, strSQLServer, strSQLDatabase, strSQLUserID, strSQLPwd, nMaxWriteLen);
                    break;
                case 4: //INFLUXDB
                    strName = Output.InputString("Please enter Storage Name", "INFLUXDB", false);
                    strComment = Output.InputString("Please enter Storage Comment", "INFLUXDB", false);
                    strSQLServer = Output.InputString("Please enter Server", "INFLUXDB", false);
                    strHostPort = Output.InputString("Please enter Port", "INFLUXDB", false, "8086");
                    strOrganisation = Output.InputString("Please enter Organisation", "INFLUXDB", false);
                    strBucket = Output.InputString("Please enter Bucket", "INFLUXDB", false);
                    // Token and username/password are exclusive: only the branch taken fills its
                    // values. CreateStorageSettings_InfluxDB then uses token mode whenever the
                    // token is not blank.
                    if (Output.InputChoiceYesNo("Use Token Authentication?", "INFLUXDB"))
                    {
                        strToken = Output.InputString("Please enter Token", "INFLUXDB", false);
                    }
                    else
                    {
                        strSQLUserID = Output.InputString("Please enter Username", "INFLUXDB", false);
                        strSQLPwd = Output.InputString("Please enter Password", "INFLUXDB", true);
                    }
                    nMaxWriteLen = Output.InputInt64("Please enter Max Write Length in bytes", "INFLUXDB", "204800");
                    setting = CreateStorageSettings_InfluxDB(strName, strComment, strSQLServer, strHostPort, strOrganisation, strBucket, strSQLUserID, strSQLPwd, strToken, nMaxWriteLen);
                    break;

                case 5: //MSSQL BINARY
                    strName = Output.InputString("Please enter Storage Name", "MSSQL BINARY", false);
                    strComment = Output.InputString("Please enter Storage Comment", "MSSQL BINARY", false);
                    strSQLServer = Output.InputString("Please enter SQL Server", "MSSQL BINARY", false);
                    strSQLDatabase = Output.InputString("Please enter SQL Database", "MSSQL BINARY", false);
                    strSQLUserID = Output.InputString("Please enter SQL UserID", "MSSQL BINARY", false);
                    strSQLPwd = Output.InputString("Please enter SQL Password", "MSSQL BINARY", true);
                    nMaxWriteLen = Output.InputInt64("Please enter Max Write Length in bytes", "MSSQL BINARY", "10240000");
                    setting = CreateStorageSettings_MsSQLBinary(strName, strComment, strSQLServer, strSQLDatabase, strSQLUserID, strSQLPwd, nMaxWriteLen);
                    break;

                case 6: //AZURE BLOB
                    strName = Output.InputString("Please enter Storage Name", "AZURE BLOB", false);
                    strComment = Output.InputString("Please enter Storage Comment", "AZURE BLOB", false);
                    containerName = Output.InputString("Please enter AzureBlob Containername", "AZURE BLOB", false);
                    azureConnString = Output.InputString("Please enter AzureBlob Connectionstring", "AZURE BLOB", false);
                    Output.TextToConsole("  (1) - Tls1.0");
                    Output.TextToConsole("  (2) - Tls1.1");
                    Output.TextToConsole("  (3) - Tls1.2");
                    // tlsType starts as SecurityProtocolType.Tls, so a choice outside 1 to 3 keeps
                    // that value.
                    switch (Output.InputChoiceInt("Please choose id from Tls type", "AZURE BLOB"))
                    {
                        case 1:
                            tlsType = System.Net.SecurityProtocolType.Tls;
                            break;

                        case 2:
                            tlsType = System.Net.SecurityProtocolType.Tls11;
                            break;

                        case 3:
                            tlsType = System.Net.SecurityProtocolType.Tls12;
                            break;
                    }
                    nMaxDuration = Output.InputInt("Please enter Max Duration per \"tay\" file in seconds", "AZURE BLOB", "120");
                    nMaxWriteLen = Output.InputInt64("Please enter Max Write Length in bytes", "AZURE BLOB", "2048000");
                    setting = CreateStorageSettings_AzureBlob(strName, strComment, containerName, azureConnString, tlsType, nMaxDuration, nMaxWriteLen);
                    break;
                case 7: //POSTGRESQL
                    strName = Output.InputString("Please enter Storage Name", "POSTGRESQL", false);
                    strComment = Output.InputString("Please enter Storage Comment", "POSTGRESQL", false);
                    strSQLServer = Output.InputString("Please enter SQL Host", "POSTGRESQL", false);
                    strSQLDatabase = Output.InputString("Please enter SQL Database", "POSTGRESQL", false);
                    strHostPort = Output.InputString("Please enter SQL Port", "POSTGRESQL", false);
                    strSQLUserID = Output.InputString("Please enter SQL UserID", "POSTGRESQL", false);
                    strSQLPwd = Output.InputString("Please enter SQL Password", "POSTGRESQL", true);

                    nMaxWriteLen = Output.InputInt64("Please enter Max Write Length in bytes", "POSTGRESQL", "1024");
                    setting = CreateStorageSettings_PostgreSQL(strName, strComment, strSQLServer, strSQLDatabase, strHostPort, strSQLUserID, strSQLPwd, nMaxWriteLen);
                    break;
                case 8: //APACHE IOTDB
                    strName = Output.InputString("Please enter Storage Name", "APACHE_IOTDB", false);
                    strComment = Output.InputString("Please enter Storage Comment", "APACHE_IOTDB", false);
                    strSQLServer = Output.InputString("Please enter database Host", "APACHE_IOTDB", false);
                    // Port and pool size are read into locals here because only this storage type
                    // uses them.
                    var nPort = Output.InputInt("Please enter database Port", "APACHE_IOTDB", "6667");
                    strSQLUserID = Output.InputString("Please enter database User", "APACHE_IOTDB", false);
                    strSQLPwd = Output.InputString("Please enter database Password", "APACHE_IOTDB", true);
                    var nPoolSize = Output.InputInt("Please enter the poolsize", "APACHE_IOTDB", "2");
                    nMaxWriteLen = Output.InputInt64("Please enter Max Write Length in bytes", "APACHE_IOTDB", "204800");
                    setting = CreateStorageSettings_ApacheIoTDB(strName, strComment, strSQLServer, nPort, strSQLUserID, strSQLPwd, nPoolSize, nMaxWriteLen);
                    break;
                // An unknown type choice leaves setting null, so no storage config is
                // created.
                default:
                    break;
            }


            // AutoStart is asked only after a setting was created, so an invalid type choice ends
            // without further prompts.
            if (setting != null)
            {
                setting.AutoStart = Output.InputChoiceYesNo("AutoStart the Storage?");
            }
        }

        /// <summary>
        /// Each factory method fills a new concrete settings object and returns it as
        /// SlaveSettings. None of them saves; CreateStorageConfig does that later.
        /// </summary>
        internal TwinCAT.Analytics.StorageProvider.Settings.SlaveSettings CreateStorageSettings_AlyFile(String name, String comment, String path, int maxDuration, int fileSizeThresholdMB)
        {
            var storageSetting = new TwinCAT.Analytics.StorageProvider.Storage.Settings.AlyFileStorageSettings();
            storageSetting.StorageInfos.StorageName = name;
            storageSetting.StorageInfos.Comment = comment;
            storageSetting.FolderPath = path;
            storageSetting.MaxDuration = maxDuration;
            storageSetting.FileSizeThresholdMB = fileSizeThresholdMB;

            return storageSetting;
        }

        internal TwinCAT.Analytics.StorageProvider.Settings.SlaveSettings CreateStorageSettings_CsvFile(String name, String comment, String path, int maxDuration, int fileSizeThresholdMB, int decimalPlaces, String timestampFormat, String fileEncoding, String arrayMode)
        {
            var storageSetting = new TwinCAT.Analytics.StorageProvider.Storage.Settings.CsvStorageSettings();
            storageSetting.StorageInfos.StorageName = name;
            storageSetting.StorageInfos.Comment = comment;
            storageSetting.FolderPath = path;
            storageSetting.MaxDuration = maxDuration;
            storageSetting.FileSizeThresholdMB = fileSizeThresholdMB;
            storageSetting.DecimalPlaces = decimalPlaces;
            storageSetting.TimestampFormat = timestampFormat;
            storageSetting.FileEncoding = fileEncoding;
            storageSetting.ArrayMode = arrayMode;

            return storageSetting;
        }

        internal TwinCAT.Analytics.StorageProvider.Settings.SlaveSettings CreateStorageSettings_MsSQLPlain(String name, String comment, String server, String database, String sqlUser, String sqlPwd, long maxWriteLen)
        {
            var storageSetting = new TwinCAT.Analytics.StorageProvider.Storage.Settings.MsSQLPlainStorageSettings();
            storageSetting.StorageInfos.StorageName = name;
            storageSetting.StorageInfos.Comment = comment;
            // The connection string holds the literal *** in the password position, and the real
            // password is passed separately through SetPassword. Example: server db01, database
            // Hist, user asp gives Data Source=db01; Initial Catalog=Hist; User Id='asp';
            // Password='***';
            storageSetting.ConnectionString = "Data Source=" + server + "; Initial Catalog=" + database + "; User Id='" + sqlUser + "'; Password='***';";
            storageSetting.SetPassword(sqlPwd);
            storageSetting.MaxWriteLen = maxWriteLen;

            return storageSetting;
        }

        internal TwinCAT.Analytics.StorageProvider.Settings.SlaveSettings CreateStorageSettings_MsSQLBinary(String name, String comment, String server, String database, String sqlUser, String sqlPwd, long maxWriteLen)
        {
            var storageSetting = new TwinCAT.Analytics.StorageProvider.Storage.Settings.MsSQLStorageSettings();
            storageSetting.StorageInfos.StorageName = name;
            storageSetting.StorageInfos.Comment = comment;
            // Same string format as the plain variant; only the concrete settings type differs.
            storageSetting.ConnectionString = "Data Source=" + server + "; Initial Catalog=" + database + "; User Id='" + sqlUser + "'; Password='***';";
            storageSetting.SetPassword(sqlPwd);
            storageSetting.MaxWriteLen = maxWriteLen;

            return storageSetting;
        }
        internal TwinCAT.Analytics.StorageProvider.Settings.SlaveSettings CreateStorageSettings_InfluxDB(String name, String comment, String server, String port, String org, String bucket, String user, String pwd, string token, long maxWriteLen)
        {
            var storageSetting = new TwinCAT.Analytics.StorageProvider.Storage.Settings.InfluxDBStorageSettings();
            storageSetting.StorageInfos.StorageName = name;
            storageSetting.StorageInfos.Comment = comment;
            string prefix = "http://";
            if(server.StartsWith("http"))
            {
                prefix = "";
            }
            // A non-blank token wins. Otherwise the username goes into the string and the password
            // is passed through SetPassword in place of the *** placeholder.
            if(!string.IsNullOrWhiteSpace(token))
            {
                storageSetting.ConnectionString = prefix + server + ":" + port + "?org="+ org + "&bucket="+ bucket + "&token=***&";
                storageSetting.SetPassword(token);
            }
            else
            {
                storageSetting.ConnectionString = prefix + server + ":" + port + "?org=" + org + "&bucket=" + bucket + "&username=" + user + "&password=***&";
                storageSetting.SetPassword(pwd);
            }
            storageSetting.MaxWriteLen = maxWriteLen;

            return storageSetting;
        }

        internal TwinCAT.Analytics.StorageProvider.Settings.SlaveSettings CreateStorageSettings_AzureBlob(String name, String comment, String containerName, String connString, System.Net.SecurityProtocolType tlsType, int maxDuration, long maxWriteLen)
        {
            var storageSetting = new TwinCAT.Analytics.StorageProvider.Storage.Settings.AzureStorageSettings();
            storageSetting.StorageInfos.StorageName = name;
            storageSetting.StorageInfos.Comment = comment;
            storageSetting.ContainerName = containerName;
            // The Azure connection string is stored as entered; this type has no separate
            // SetPassword step.
            storageSetting.ConnString = connString;
            storageSetting.TlsType = tlsType;
            storageSetting.MaxDuration = maxDuration;
            storageSetting.MaxWriteLen = maxWriteLen;

            return storageSetting;
        }
        internal TwinCAT.Analytics.StorageProvider.Settings.SlaveSettings CreateStorageSettings_PostgreSQL(String name, String comment, String host, String database, String port, String sqlUser, String sqlPwd, long maxWriteLen)
        {
            var storageSetting = new TwinCAT.Analytics.StorageProvider.Storage.Settings.PostgreSQLStorageSettings();
            storageSetting.StorageInfos.StorageName = name;
            storageSetting.StorageInfos.Comment = comment;
            // Example: host pg1, database hist, port 5432 and user asp give Host=pg1;
            // Database=hist; Port=5432; Username='asp'; Password='***'; with the real password set
            // through SetPassword. The port is a free string and may be blank, because its prompt
            // has no default.
            storageSetting.ConnectionString = "Host=" + host + "; Database=" + database + "; Port=" + port +"; Username='" + sqlUser + "'; Password='***';";
            storageSetting.SetPassword(sqlPwd);
            storageSetting.MaxWriteLen = maxWriteLen;

            return storageSetting;
        }
        internal TwinCAT.Analytics.StorageProvider.Settings.SlaveSettings CreateStorageSettings_ApacheIoTDB(String name, String comment, String host, int port, String sqlUser, String sqlPwd, int poolSize, long maxWriteLen)
        {
            // Unlike the SQL types, IoTDB keeps host, port, user and pool size as separate
            // properties instead of a connection string.
            var storageSetting = new TwinCAT.Analytics.StorageProvider.Storage.Settings.ApacheIoTDBStorageSettings();
            storageSetting.StorageInfos.StorageName = name;
            storageSetting.StorageInfos.Comment = comment;
            storageSetting.Host = host;
            storageSetting.Port = port;
            storageSetting.UserID = sqlUser;
            storageSetting.SetPassword(sqlPwd);
            storageSetting.PoolSize = poolSize;
            storageSetting.MaxWriteLen = maxWriteLen;

            return storageSetting;
        }

        private void SelectStorage(out Guid storageGuid)
        {
            // Same numbering and range check as SelectBroker. Guid.Empty is returned when no
            // storage can be read.
            storageGuid = Guid.Empty;
            Output.InfoToConsole("Select master Storage:");
            var dataStorages = ReadStorages().ToList();
            if (dataStorages.Count > 0)
            {
                int i = 0;
                foreach (var setting in dataStorages)
                {
                    Output.TextToConsole("  (" + (++i) + ") - " + setting.StorageInfos.StorageName + " [" + setting.StorageInfos.DataStorageType + "]");
                }

                int x = Output.InputChoiceInt("Please choose id from mqtt broker");
                while (x < 1 || x > dataStorages.Count)
                    x = Output.InputChoiceInt("Please choose id from mqtt broker");
                storageGuid = dataStorages[x - 1].StorageInfos.StorageGUID;
            }
        }

        /// <summary>
        /// Overload used by the import; it also returns the storage type and takes its own heading.
        /// With no storages, storeType is the enum value 0 and storageGuid is Guid.Empty, and the
        /// caller goes on with both.
        /// </summary>
        private void SelectStorage(out Guid storageGuid, out TwinCAT.Analytics.StorageProvider.ASP_Enum.eStoreType storeType, String uiRequestText = "Select master Storage:")
        {
            storageGuid = Guid.Empty;
            storeType = 0;
            Output.InfoToConsole(uiRequestText);
            var dataStorages = ReadStorages().ToList();
            if (dataStorages.Count > 0)
            {
                int i = 0;
                foreach (var setting in dataStorages)
                {
                    Output.TextToConsole("  (" + (++i) + ") - " + setting.StorageInfos.StorageName + " [" + setting.StorageInfos.DataStorageType + "]");
                }

                int x = Output.InputChoiceInt("Please choose storage number from list");
                while (x < 1 || x > dataStorages.Count)
                    x = Output.InputChoiceInt("Please choose storage number from list");
                storageGuid = dataStorages[x - 1].StorageInfos.StorageGUID;
                storeType = dataStorages[x - 1].StorageInfos.DataStorageType;
            }
        }

        /// <summary>
        /// Configs the output. for a Storages
        /// </summary>
        /// <param name="setting">The setting.</param>
        private void StorageConfigOutput(TwinCAT.Analytics.StorageProvider.Settings.SlaveSettings setting)
        {
            // The casts below follow DataStorageType, which matches the concrete class for objects
            // built by ReadStorage. A type with no case prints only the common header lines.
            Output.InfoToConsole("Storage Setting: [" + setting.StorageInfos.DataStorageType + "]");
            Output.TextToConsole("   Storage Name => \"" + setting.StorageInfos.StorageName + "\"");
            Output.TextToConsole("   StorageGuid => \"" + setting.StorageInfos.StorageGUID + "\"");
            Output.TextToConsole("   Comment => \"" + setting.StorageInfos.Comment + "\"");

            switch (setting.StorageInfos.DataStorageType)
            {
                case TwinCAT.Analytics.StorageProvider.ASP_Enum.eStoreType.AnalyticsFile:
                    var alyFile = (Storage.Settings.AlyFileStorageSettings)setting;
                    Output.TextToConsole("   AutoStart => \"" + alyFile.AutoStart + "\"");
                    Output.TextToConsole("   Settings =>");
                    Output.TextToConsole("      Folder Path => \"" + alyFile.FolderPath + "\"");
                    Output.TextToConsole("      Max Duration => \"" + alyFile.MaxDuration + "\"");
                    Output.TextToConsole("      File Size Threshold (MB) => \"" + alyFile.FileSizeThresholdMB + "\"");
                    Output.TextToConsole("      Max Write-Length  => \"" + alyFile.MaxWriteLen + "\"");
                    break;
                case TwinCAT.Analytics.StorageProvider.ASP_Enum.eStoreType.AzureBlob:
                    var azure = (Storage.Settings.AzureStorageSettings)setting;
                    Output.TextToConsole("   AutoStart => \"" + azure.AutoStart + "\"");
                    Output.TextToConsole("   Settings =>");
                    Output.TextToConsole("      ConnectionString => \"" + azure.ConnString + "\"");
                    Output.TextToConsole("      ContainerName => \"" + azure.ContainerName + "\"");
                    Output.TextToConsole("      Max Duration => \"" + azure.MaxDuration + "\"");
                    Output.TextToConsole("      Max Write-Length  => \"" + azure.MaxWriteLen + "\"");
                    break;
                case TwinCAT.Analytics.StorageProvider.ASP_Enum.eStoreType.CSVFile:
                    var csvFile = (Storage.Settings.CsvStorageSettings)setting;
                    Output.TextToConsole("   AutoStart => \"" + csvFile.AutoStart + "\"");
                    Output.TextToConsole("   Settings =>");
                    Output.TextToConsole("      Folder Path => \"" + csvFile.FolderPath + "\"");
                    Output.TextToConsole("      Decimalplaces => \"" + csvFile.DecimalPlaces + "\"");
                    Output.TextToConsole("      Max Duration => \"" + csvFile.MaxDuration + "\"");
                    Output.TextToConsole("      File Size Threshold (MB) => \"" + csvFile.FileSizeThresholdMB + "\"");
                    Output.TextToConsole("      Max Write-Length  => \"" + csvFile.MaxWriteLen + "\"");
                    break;
                case TwinCAT.Analytics.StorageProvider.ASP_Enum.eStoreType.MsSQL_Plain:
                    var mssqlPlain = (Storage.Settings.MsSQLPlainStorageSettings)setting;
                    Output.TextToConsole("   AutoStart => \"" + mssqlPlain.AutoStart + "\"");
                    Output.TextToConsole("   Settings =>");
                    Output.TextToConsole("      ConnectionString => \"" + mssqlPlain.ConnectionString + "\"");
                    Output.TextToConsole("      Max Write-Length  => \"" + mssqlPlain.MaxWriteLen + "\"");
                    break;
                case TwinCAT.Analytics.StorageProvider.ASP_Enum.eStoreType.MsSQL:
                    var mssql = (Storage.Settings.MsSQLStorageSettings)setting;
                    Output.TextToConsole("   AutoStart => \"" + mssql.AutoStart + "\"");
                    Output.TextToConsole("   Settings =>");
                    Output.TextToConsole("      ConnectionString => \"" + mssql.ConnectionString + "\"");
                    Output.TextToConsole("      Max Write-Length  => \"" + mssql.MaxWriteLen + "\"");
                    break;
                case TwinCAT.Analytics.StorageProvider.ASP_Enum.eStoreType.InfluxDB_Plain:
                    var influx = (Storage.Settings.InfluxDBStorageSettings)setting;
                    Output.TextToConsole("   AutoStart => \"" + influx.AutoStart + "\"");
                    Output.TextToConsole("   Settings =>");
                    Output.TextToConsole("      ConnectionString => \"" + influx.ConnectionString + "\"");
                    Output.TextToConsole("      Max Write-Length  => \"" + influx.MaxWriteLen + "\"");
                    break;
                case TwinCAT.Analytics.StorageProvider.ASP_Enum.eStoreType.PostgreSQL:
                    var postgre = (Storage.Settings.PostgreSQLStorageSettings)setting;
                    Output.TextToConsole("   AutoStart => \"" + postgre.AutoStart + "\"");
                    Output.TextToConsole("   Settings =>");
                    Output.TextToConsole("      ConnectionString => \"" + postgre.ConnectionString + "\"");
                    Output.TextToConsole("      Max Write-Length  => \"" + postgre.MaxWriteLen + "\"");
                    break;
                case TwinCAT.Analytics.StorageProvider.ASP_Enum.eStoreType.Apache_IoTDB:
                    var apacheIotDb = (Storage.Settings.ApacheIoTDBStorageSettings)setting;
                    Output.TextToConsole("   AutoStart => \"" + apacheIotDb.AutoStart + "\"");
                    Output.TextToConsole("   Settings =>");
                    // For IoTDB only AutoStart and the write length are printed; host, port and
                    // user are not shown.
                    Output.TextToConsole("      Max Write-Length  => \"" + apacheIotDb.MaxWriteLen + "\"");
                    break;
            }

            Output.TextToConsole("");
        }

        /// <summary>
        /// Checks the service status - only for windows
        /// </summary>
        /// <param name="waitSec">The wait sec.</param>
        /// <param name="sc">The sc.</param>
        /// <param name="requstStatus">The requst status.</param>
        private void CheckServiceStatus(int waitSec, ServiceController sc, ServiceControllerStatus requstStatus)
        {
            // Polls once per second for at most waitSec rounds, refreshing the cached status each
            // time. Example with waitSec 10: a service that reaches Running after three refreshes
            // returns after about 3 s with three status lines; one that never does prints 'Service
            // not running after 10 sec.'. Does nothing on other platforms.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                int i = 0;
                while (i < waitSec && sc.Status != requstStatus)
                {
                    System.Threading.Thread.Sleep(1000); //wait for 1s
                    sc.Refresh();
                    Output.TextToConsole("Status => " + sc.Status.ToString());
                    ++i;
                }

                if (sc.Status != requstStatus)
                {
                    Output.ErrorToConsole("Service not " + requstStatus.ToString().ToLower() + " after " + waitSec + " sec. Current state: " + sc.Status.ToString());
                }
            }
        }

        /// <summary>
        /// Reads the ASP configuration settings from Folder.
        /// </summary>
        /// <returns></returns>
        private ASPConfigSettings_V2 ReadASPConfigSettings()
        {
            // Reads the current format first. If that fails, the older format is read, its broker
            // string turned into a new saved broker file, and a V2 record built from both; the old
            // file is deleted only when the V2 save reports success. If neither reads, a default
            // record is saved. The returned object is used in every case.
            var aspSettings_V2 = new ASPConfigSettings_V2();
            if (!aspSettings_V2.Read())
            {
                //Hier alten Analytics Storage Provider einlesen
                var asp = new ASPConfigSettings();
                if (asp.Read())
                {
                    var MqttBroker = new ASPMqttConnectionSettings("Autogenerated Default Broker (from old TF35200-Settings)", ConnectionSettings.FromString(asp.MQTTBrokerSettings));
                    MqttBroker.Save();

                    aspSettings_V2 = new ASPConfigSettings_V2(asp, MqttBroker.BrokerGuid);
                    if (aspSettings_V2.Save()) //Falls Settings übernommen wurden, alte löschen
                    {
                        asp.Delete();
                    }
                }
                else
                {
                    aspSettings_V2 = new ASPConfigSettings_V2();
                    aspSettings_V2.Save();
                }
            }

            return aspSettings_V2;
        }

        /// <summary>
        /// Reads the storages.
        /// </summary>
        /// <returns></returns>
        private IEnumerable<TwinCAT.Analytics.StorageProvider.Settings.SlaveSettings> ReadStorages()
        {
            // Lazy iterator: nothing happens, not even creating a missing folder, until the result
            // is enumerated, and each enumeration reads the files again.
            var dirInfo = new System.IO.DirectoryInfo(TwinCAT.Analytics.StorageProvider.Settings.SlaveSettings.StorageFolderPath);
            if (dirInfo.Exists)
            {
                // The serializer knows every concrete settings type, so the generic SlaveSettings
                // read can handle any stored file. It is built once per enumeration and shared for
                // all files.
                var configSerializer = new System.Xml.Serialization.XmlSerializer(typeof(TwinCAT.Analytics.StorageProvider.Settings.SlaveSettings), 
                    new Type[] { typeof(Storage.Settings.AlyFileStorageSettings),
                                 typeof(Storage.Settings.AzureStorageSettings),
                                 typeof(Storage.Settings.CsvStorageSettings),
                                 typeof(Storage.Settings.MsSQLPlainStorageSettings),
                                 typeof(Storage.Settings.MsSQLStorageSettings),
                                 typeof(Storage.Settings.InfluxDBStorageSettings),
                                 typeof(Storage.Settings.PostgreSQLStorageSettings),
                                 typeof(Storage.Settings.ApacheIoTDBStorageSettings)});
                foreach (var file in dirInfo.EnumerateFiles())
                {
                    TwinCAT.Analytics.StorageProvider.ASP_Enum.eStoreType storeType;
                    string strGuid;
                    try
                    {
                        // Each file's name is its storage GUID. The generic read only learns the
                        // storage type; a file that throws here is reported and skipped instead of
                        // ending the enumeration.
                        strGuid = System.IO.Path.GetFileName(file.Name);
                        TwinCAT.Analytics.StorageProvider.Settings.SlaveSettings rowConfig = new TwinCAT.Analytics.StorageProvider.Settings.SlaveSettings(strGuid, configSerializer);
                        storeType = rowConfig.StorageInfos.DataStorageType;
                    }
                    catch (Exception ex)
                    {
                        Output.ExceptionToConsole(ex);
                        continue;
                    }

                    // The file is then read a second time, as its concrete type, through
                    // ReadStorage; that method returns null for a type it does not handle.
                    yield return ReadStorage(storeType, Guid.Parse(strGuid));
                }
            }
            else
            {
                dirInfo.Create();
            }
        }

        /// <summary>
        /// Reads the storage.
        /// </summary>
        /// <param name="storageType">Type of the storage.</param>
        /// <param name="storageGuid">The storage unique identifier.</param>
        /// <returns></returns>
        private TwinCAT.Analytics.StorageProvider.Settings.SlaveSettings ReadStorage(TwinCAT.Analytics.StorageProvider.ASP_Enum.eStoreType storageType, Guid storageGuid)
        {
            // Each case builds the concrete settings class from the GUID; an unhandled type gives
            // null.
            switch (storageType)
            {
                case TwinCAT.Analytics.StorageProvider.ASP_Enum.eStoreType.AnalyticsFile:
                    return new Storage.Settings.AlyFileStorageSettings(storageGuid);

                case TwinCAT.Analytics.StorageProvider.ASP_Enum.eStoreType.AzureBlob:
                    return new Storage.Settings.AzureStorageSettings(storageGuid);

                case TwinCAT.Analytics.StorageProvider.ASP_Enum.eStoreType.CSVFile:
                    return new Storage.Settings.CsvStorageSettings(storageGuid);

                case TwinCAT.Analytics.StorageProvider.ASP_Enum.eStoreType.MsSQL_Plain:
                    return new Storage.Settings.MsSQLPlainStorageSettings(storageGuid);

                case TwinCAT.Analytics.StorageProvider.ASP_Enum.eStoreType.MsSQL:
                    return new Storage.Settings.MsSQLStorageSettings(storageGuid);

                case TwinCAT.Analytics.StorageProvider.ASP_Enum.eStoreType.InfluxDB_Plain:
                    return new Storage.Settings.InfluxDBStorageSettings(storageGuid);
                
                case TwinCAT.Analytics.StorageProvider.ASP_Enum.eStoreType.PostgreSQL:
                    return new Storage.Settings.PostgreSQLStorageSettings(storageGuid);

                case TwinCAT.Analytics.StorageProvider.ASP_Enum.eStoreType.Apache_IoTDB:
                    return new Storage.Settings.ApacheIoTDBStorageSettings(storageGuid);

                default:
                    return null;
            }
        }

        /// <summary>
        /// Interactive import. The target storage is chosen first, then the source path. The file's
        /// own metadata is read next and then edited by the user, and a final yes/no comes before
        /// StartImport runs and the provider is told to reload.
        /// </summary>
        private void DataImport()
        {
            var newImportSettings = new DataImportSettings();
            Console.Clear();
            Output.TitleToConsole("Data Import");

            // Default copy mode
            newImportSettings.SourceDataType = DataImportType.AnalyticsFile;

            //Get Target Storage
            Guid storageGuid;
            TwinCAT.Analytics.StorageProvider.ASP_Enum.eStoreType tartStoreType;

            // The heading passed here replaces the default "Select master Storage:".
            SelectStorage(out storageGuid,out tartStoreType, "Select storage");
            newImportSettings.TargetStoreType = tartStoreType;
            newImportSettings.TargetStore = storageGuid;

            // Get Source: path
            String alyFilePath = Output.InputString("Enter Path to the Analytics File: ", "", false);

            // Control if the path is an valid path to an analytics file
            string result = string.Empty;
            // Loops until IsValidFilePath accepts the input or hands back 'b' through result. The
            // value in result, not the raw input, is what CheckAndReadAlyFile receives; 'b'
            // returns without importing.
            while (!Helpers.IsValidFilePath(alyFilePath, out result) && result != "b")
            {
                alyFilePath = Output.InputString("Path is not valid. Please enter correct pass or press 'b' to go back to start: ", "", false);
            }
            if (result == "b")
            {
                return;
            }

            // Get info from analytics file if possible
            newImportSettings = CheckAndReadAlyFile(result, newImportSettings);


            // Get other parameters
            // Get all inputs destropers from user
            GetInputs(newImportSettings, out DataImportSettings newSettingsFromUser);

            // Start the import
            if (Output.InputChoiceYesNo("Start import?"))
            {
                // The reload request that follows is sent whatever StartImport returns, including
                // after an error or a cancellation.
                StartImport(newSettingsFromUser);

                // Trigger reload storages at storageProvider
                SendUpdateToStorageProvider(newSettingsFromUser);
            }
        }

        /// <summary>
        /// Returns 0 when the Done status arrives, 1 when an error flag was raised, and 2 when the
        /// user pressed C. The error check runs after the loop, so an error flagged during a C
        /// cancel still yields 1. All handlers are attached before Start.
        /// </summary>
        private int StartImport(DataImportSettings newImportSettings)
        {

            int status = 0;
            dataImport = new DataImportToolHandler();
            dataImport.Init(newImportSettings);
            dataImport.StatusChanged += DataImport_StatusChanged;
            dataImport.ProgressChanged += DataImport_ProgressChanged;
            dataImport.ErrorOccured += DataImport_ErrorOccured;
            dataImport.ProcessErrorOccured += DataImport_ProcessErrorOccured;
            dataImport.MessageReceived += DataImport_MessageReceived;
            Output.TextBlockToConsole("Importing data... (Press c to cancel)", true);
            dataImport.Start();
            // This empty line gives the Windows redraw in UpdateProgressBar a line above the
            // cursor to move back onto.
            Console.WriteLine();

            // Wait for the process to finish or to be canceled by the user
            while (!isImportDone && !hasImportErrorOccurred && !isImportCanceled)
            {

                // The loop spins without sleeping. KeyAvailable keeps ReadKey from blocking, and
                // ReadKey(true) does not echo the key.
                if (Console.KeyAvailable)
                {
                    ConsoleKeyInfo key = Console.ReadKey(true);

                    if (key.Key == ConsoleKey.C)
                    {
                        // The progress, message and status handlers are removed first, so no later
                        // event overwrites the Cancel text set below. The error handlers stay
                        // attached until after the loop.
                        dataImport.ProgressChanged -= DataImport_ProgressChanged;
                        dataImport.MessageReceived -= DataImport_MessageReceived;
                        dataImport.StatusChanged -= DataImport_StatusChanged;
                        currentStatus = "Cancel";
                        currentMessage = "Import cancelled by user.";
                        dataImport.Cancel();
                        status = 2;
                        break;
                    }

                }
            }
            if (hasImportErrorOccurred)
            {
                status = 1;
            }
            // On Windows, writes an escape sequence of the same kind UpdateProgressBar writes, but
            // with a different code and no percentage.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                Console.Write($"\x1b]9;4;0\x07");
            }
            if (!isImportCanceled) // Events are already removed if import was canceled.
            {
                dataImport.StatusChanged -= DataImport_StatusChanged;
                dataImport.ProgressChanged -= DataImport_ProgressChanged;
                dataImport.MessageReceived -= DataImport_MessageReceived;
            }
            // The error handlers are always detached here, and Close runs before the final redraw.
            dataImport.ErrorOccured -= DataImport_ErrorOccured;
            dataImport.ProcessErrorOccured -= DataImport_ProcessErrorOccured;
            dataImport.Close();
            // The final redraw shows the last status and message; only then are the shared flags
            // and progress cleared for the next import.
            UpdateProgressBar();
            isImportDone = false;
            hasImportErrorOccurred = false;
            isImportCanceled = false;
            currentProgress = 0;

            return status;
        }

        /// <summary>
        /// Non-interactive import driven by string arguments. Any parse failure returns 1 before
        /// anything starts, and only the store-type failure prints a message. The store type
        /// accepts an enum member name or a numeric value, copySourceData accepts true or false in
        /// any case, and systemID must be a GUID. Otherwise returns StartImport's code after
        /// requesting a reload.
        /// </summary>
        internal int ExcecuteDataImport(
             string sourceDataPath,
             string targetStoreType,
             string targetStore,
             string copySourceData,
             string topic,
             string recordAlias,
             string recordName,
             string systemID,
             string systemIDAlias,
             string adress,
             string latitude,
             string longitude)

        {
            var newImportSettings = new DataImportSettings();
            // Default copy mode
            newImportSettings.SourceDataPath = sourceDataPath;
            // The source type is fixed to an analytics file, as in the interactive path.
            newImportSettings.SourceDataType = DataImportType.AnalyticsFile;

            TwinCAT.Analytics.StorageProvider.ASP_Enum.eStoreType eTargetStoreType;
            Guid targetStoreGuid;
            if (Enum.TryParse(targetStoreType, out eTargetStoreType))
            {
                newImportSettings.TargetStoreType = eTargetStoreType;
            }
            else
            {
                Console.WriteLine("The input string does not correspond to any enum value.");
                return 1;
            }
            if (Guid.TryParse(targetStore, out targetStoreGuid))
            {
                newImportSettings.TargetStore = targetStoreGuid;
            }
            else
            {
                return 1;
            }

            if (Boolean.TryParse(copySourceData, out Boolean copySourceDataBool))
            {
                newImportSettings.CopySourceData = copySourceDataBool;
            }
            else
            {
                return 1;
            }

            newImportSettings.Topic = topic;
            newImportSettings.RecordingAlias = recordAlias;
            newImportSettings.RecordName = recordName;

            if (Guid.TryParse(systemID, out Guid systemIDGuid))
            {
                newImportSettings.SystemID = systemIDGuid;
            }
            else
            {
                return 1;
            }

            newImportSettings.SystemIDAlias = systemIDAlias;
            newImportSettings.Location.Address = adress;
            newImportSettings.Location.Latitude = latitude;
            newImportSettings.Location.Longitude = longitude;

            int returnvalue = StartImport(newImportSettings);
            // Trigger reload storages at storageProvider
            SendUpdateToStorageProvider(newImportSettings);
            return returnvalue;
        }


        /// <summary>
        /// Both error handlers stop progress updates, cancel the running import and set the error
        /// flag that ends StartImport's loop with return code 1.
        /// </summary>
        private void DataImport_ProcessErrorOccured(object sender, System.Diagnostics.DataReceivedEventArgs e)
        {
            Output.ErrorToConsole($"Process error occurred: {e.Data}");
            dataImport.ProgressChanged -= DataImport_ProgressChanged;
            dataImport.Cancel();
            hasImportErrorOccurred = true;
        }

        private void DataImport_ErrorOccured(object sender, DataImportErrorEventArgs e)
        {
            Output.ErrorToConsole($"Error occurred: {e.ErrorCode}{e.ErrorMessage}");
            dataImport.ProgressChanged -= DataImport_ProgressChanged;
            dataImport.Cancel();
            hasImportErrorOccurred = true;
        }

        /// <summary>
        /// Equal values pass, so a repeated percentage still redraws; only lower values are
        /// ignored. Example: at 60, an event with 55 is dropped and one with 65 redraws.
        /// </summary>
        private void DataImport_ProgressChanged(object sender, DataImportProgressEventArgs e)
        {
            if (e.Progress < currentProgress)
            {
                return;
            }
            else
            {
                currentProgress = e.Progress;
                UpdateProgressBar();
            }
        }

        /// <summary>
        /// Done and Error set their flag and redraw. Cancel only sets isImportCanceled, with no
        /// redraw, so the display keeps its previous status. Any other status just updates the
        /// status text.
        /// </summary>
        private void DataImport_StatusChanged(object sender, DataImportStatusEventArgs e)
        {
            switch (e.Status)
            {
                case DataImportStatus.Done:
                    isImportDone = true;
                    currentStatus = e.Status.ToString();
                    UpdateProgressBar();
                    break;
                case DataImportStatus.Cancel:
                    isImportCanceled = true;
                    break;
                case DataImportStatus.Error:
                    hasImportErrorOccurred = true;
                    currentStatus = e.Status.ToString();
                    UpdateProgressBar();
                    break;
                default:
                    currentStatus = e.Status.ToString();
                    UpdateProgressBar();
                    break;
            }
        }

        /// <summary>
        /// Messages that contain 'debug' in any letter case are dropped from the display.
        /// </summary>
        private void DataImport_MessageReceived(object sender, DataImportMessageEventArgs e)
        {
            if (e.Message.ToLower().Contains("debug"))
            {
                return;

            }
            currentMessage = e.Message;
            UpdateProgressBar();
        }

        /// <summary>
        /// Draws a bar of totalWidth cells. Example: 40% with width 25 gives 10 filled cells and 15
        /// dashes, and 100% fills all 25. Both lines are padded with spaces when shorter than the
        /// previous draw, so leftover characters are covered.
        /// </summary>
        private void UpdateProgressBar(int totalWidth = 25)
        {
            lock (objLock)
            {
                // Calculate how much of the progress should be filled
                int filledWidth = (int)((double)currentProgress / 100 * totalWidth);

                // Create the progress bar string
                string progressBar = new string('█', filledWidth) + new string('-', totalWidth - filledWidth);

                // Create status and progress information
                string progressLine = $"[{progressBar}] {currentProgress}% Status: {currentStatus}  ";
                string statusLine = $"{currentMessage}";

                // Clear the status line by writing spaces over it based on the length of the previous message
                if (prevMessage.Length > currentMessage.Length)
                {
                    // Example: a previous message of 30 characters and a current one of 12 give 30
                    // - 12 + 5 = 23 appended spaces.
                    statusLine += new string(' ', prevMessage.Length - currentMessage.Length + 5);
                }

                // Save the current message as the previous message for the next update
                if (prevMessage != currentMessage)
                {
                    prevMessage = currentMessage;
                }

                // Clear previous progress line based on the last progress bar length
                if (prevProgressbar.Length > progressLine.Length)
                {
                    // The padded line is stored next, so the stored width never shrinks during an
                    // import.
                    progressLine += new string(' ', prevProgressbar.Length - progressLine.Length);
                }

                // Save the current progress bar as the previous one for the next update
                if (prevProgressbar != progressLine)
                {
                    prevProgressbar = progressLine;
                }
                // Other platforms redraw everything as one line in place with a carriage return,
                // the status joined after a bar.
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    // Update the console output
                    var fullWidth = Console.WindowWidth;
                    var currentCursorLeft = Console.CursorLeft;
                    var currentCursorTop = Console.CursorTop;

                    // Writes a console escape sequence carrying the current percentage before the
                    // text is redrawn.
                    Console.Write($"\x1b]9;4;1;{currentProgress}\x07");
                    // Moves up one line and back to column 0, so the progress line and the status
                    // line below it are overwritten in place instead of appended.
                    Console.CursorTop += -1;
                    Console.CursorLeft = 0;
                    // A line at least as wide as the window is cut to width - 8 characters plus
                    // '...'. With 80 columns, a 90-character line becomes 75 characters.
                    if (progressLine.Length >= fullWidth)
                    {
                        progressLine = progressLine.Substring(0, fullWidth - 8) + "...";
                    }
                    Console.Write($"{progressLine}" + "\n" + $"{statusLine}");
                }
                else
                {
                    // Update the console output
                    Console.Write($"\r[{progressBar}] {currentProgress}% Status: {currentStatus} | {statusLine}");
                }
            }
        }

        /// <summary>
        /// Fills the source metadata from the analytics file at the given path. With a description
        /// it copies source, system ID, cycle time and data size and clears the alias; without one
        /// it warns, takes cycle time and data size from the first header and marks the data as
        /// unknown.
        /// </summary>
        private DataImportSettings CheckAndReadAlyFile(string alyFilePath, DataImportSettings importSettings)
        {
            bool isDataEmpty = true;
            try
            {
                using (TcIoTFile tcFile = new TcIoTFile(alyFilePath, true, false, false, false, -1, TcIoTFile_DataFileType.History))
                {

                    // isDataEmpty starts true so that, if opening the file throws, the fallbacks
                    // below still apply. Any exception in this block is swallowed.
                    isDataEmpty = false;
                    importSettings.SourceDataPath = alyFilePath;
                    if (tcFile.Description != null)
                    {
                        var desc = tcFile.Description.Description;
                        importSettings.Source = desc.Source;
                        importSettings.SystemID = desc.SystemID;
                        importSettings.SystemIDAlias = string.Empty;
                        importSettings.CycleTime = desc.CycleTime;
                        importSettings.DataSize = desc.DataSize;

                    }
                    else
                    {
                        Output.WarningToConsole("No description found!");

                        isDataEmpty = true;
                        var header = tcFile.GetFirstHeader();
                        importSettings.CycleTime = header.CycleTime;
                        importSettings.DataSize = header.DataSize;

                        importSettings.Source = "Unknown";
                    }
                }
                importSettings.RecordName = "";
                // The path is also used as a directory. The record name is the part of the first
                // *.tay file name after its first '#'. Example: Line3#Run7.tay gives Run7, and
                // a#b#c.tay gives b.
                var dirInfo = new System.IO.DirectoryInfo(alyFilePath);
                var firstTayFile = dirInfo.EnumerateFiles("*.tay").FirstOrDefault();
                if (firstTayFile != null && firstTayFile.Name.Contains("#"))
                {
                    importSettings.RecordName = firstTayFile.Name.Split('#')[1].Replace(".tay", "");
                }
            }
            catch (Exception)
            {
                // ignored
            }
            // Defaults for a file without a usable description: topic and recording alias are set
            // only if still empty, then a fixed system GUID and the alias 'Unknown AnalyticsFile'.
            if (isDataEmpty)
            {
                if (string.IsNullOrEmpty(importSettings.Topic))
                {
                    importSettings.Topic = "AnalyticsStorageProvider/UnknownAnalyticsFile";
                }
                if (string.IsNullOrEmpty(importSettings.RecordingAlias))
                {
                    importSettings.RecordingAlias = "Unknown";
                }
                if(Guid.TryParse("53FAE9BF-03FA-48AC-81E7-74F042EEC6C2",out Guid sysGuid))
                {
                    importSettings.SystemID = sysGuid;
                }
                importSettings.SystemIDAlias = "Unknown AnalyticsFile";
            }
            // Applied in every case, so the record-name prompt always starts with a value.
            if (string.IsNullOrEmpty(importSettings.RecordName))
            {
                importSettings.RecordName = "Record";
            }
            return importSettings;
        }


        /// <summary>
        /// Step machine over configStep: steps 0 to 8 ask for one value each, step 9 shows a
        /// summary and asks for confirmation, and 10 ends the loop. A GoBackException in any step
        /// moves back one step, and going back from step 0 throws OperationCanceledException to the
        /// caller. Values reach newImportSettings only when step 9 is confirmed.
        /// </summary>
        private void GetInputs(DataImportSettings importSettings, out DataImportSettings newImportSettings)
        {
            newImportSettings = importSettings;
            bool isCopy = true;
            string topic = newImportSettings.Topic ?? "";
            string recordingAlias = newImportSettings.RecordingAlias ?? "";
            string recordName = newImportSettings.RecordName ?? "";
            string systemId = newImportSettings.SystemID.ToString() ?? "";
            string systemIdAlias = newImportSettings.SystemIDAlias.ToString() ?? "";
            string address = "";
            string latitude = "0.0";
            string longitude = "0.0";
            int configStep = 0;
            Output.TextBlockToConsole("(CTRL + Z) to go back or (ESC) to Cancel", true);
            while (configStep != 10)
            {
                try
                {
                    switch (configStep)
                    {
                        case 0:
                            Console.WriteLine();
                            int copyData;
                            // Only 1 (copy) or 2 (move) is accepted.
                            do
                            {
                                copyData = Output.InputChoiceInt("1. Copy data(1) | Move data(2): ");
                            }
                            while (copyData != 1 && copyData != 2);
                            isCopy = copyData == 1;
                            configStep++;
                            break;
                        case 1:
                            string tempTopic = "";
                            Console.WriteLine();
                            // Blank input keeps the current value when there is one; the loop
                            // repeats only while both the input and the stored value are blank.
                            // Recording alias, record name and system ID use the same pattern.
                            do
                            {
                                tempTopic = Output.InputString("2. Topic: ", "", false, topic);
                                if (!string.IsNullOrWhiteSpace(tempTopic))
                                {
                                    topic = tempTopic;
                                    break;
                                }
                            }
                            while (string.IsNullOrWhiteSpace(topic));
                            Console.WriteLine();
                            configStep++;
                            break;
                        case 2:
                            string tempRecordingAlias = "";
                            Console.WriteLine();
                            do
                            {
                                tempRecordingAlias = Output.InputString("3. Recording Alias: ", "", false, recordingAlias);
                                if (!string.IsNullOrWhiteSpace(tempRecordingAlias))
                                {
                                    recordingAlias = tempRecordingAlias;
                                    break;
                                }
                            }
                            while (string.IsNullOrWhiteSpace(recordingAlias));
                            Console.WriteLine();
                            configStep++;
                            break;
                        case 3:
                            string tempRecordName = "";
                            Console.WriteLine();
                            do
                            {
                                tempRecordName = Output.InputString("4. Record Name: ", "", false, recordName);
                                if (!string.IsNullOrWhiteSpace(tempRecordName))
                                {
                                    recordName = tempRecordName;
                                    break;
                                }
                            }
                            while (string.IsNullOrWhiteSpace(recordName));
                            Console.WriteLine();
                            configStep++;
                            break;
                        case 4:
                            string tempSystemId = "";
                            Console.WriteLine();
                            do
                            {
                                tempSystemId = Output.InputString("5. SystemID: ", "", false, systemId);
                                if (!string.IsNullOrWhiteSpace(tempSystemId))
                                {
                                    systemId = tempSystemId;
                                    break;
                                }
                            }
                            while (string.IsNullOrWhiteSpace(systemId));
                            Console.WriteLine();
                            configStep++;
                            break;
                        case 5:
                            string tempSystemAlias = "";
                            Console.WriteLine();
                            // Unlike the earlier steps, a blank alias clears the value instead of
                            // keeping the default.
                            tempSystemAlias = Output.InputString("6. SystemAlias: ", "", false, systemIdAlias);
                            if (!string.IsNullOrWhiteSpace(tempSystemAlias))
                            {
                                systemIdAlias = tempSystemAlias;
                            }
                            else { systemIdAlias = string.Empty; }
                            Console.WriteLine();
                            configStep++;
                            break;
                        case 6:
                            string tempAdress = "";
                            Console.WriteLine();
                            // A blank address is stored as "0".
                            tempAdress = Output.InputString("7. Address: ", "", false, address);
                            if (!string.IsNullOrWhiteSpace(tempAdress))
                            {
                                address = tempAdress;
                            }
                            else { address = "0"; }
                            Console.WriteLine();
                            configStep++;
                            break;
                        case 7:
                            string tempLatitude = "";
                            Console.WriteLine();
                            // A blank latitude or longitude keeps the previous value, which starts
                            // as "0.0".
                            tempLatitude = Output.InputString("8. Latitude: ", "", false, latitude);
                            if (!string.IsNullOrWhiteSpace(tempLatitude))
                            {
                                latitude = tempLatitude;
                            }
                            Console.WriteLine();
                            configStep++;
                            break;
                        case 8:
                            string tempLongitude = "";
                            Console.WriteLine();
                            tempLongitude = Output.InputString("9. Longitude: ", "", false, longitude);
                            if (!string.IsNullOrWhiteSpace(tempLongitude))
                            {
                                longitude = tempLongitude;
                            }
                            Console.WriteLine();
                            configStep++;
                            break;

                        case 9: //Config control
                            Output.TextBlockToConsole("ImportSettings", true);
                            Output.InfoToConsole("Source path: " + newImportSettings.SourceDataPath);
                            Output.InfoToConsole($"Source datatype: {newImportSettings.SourceDataType}");
                            Output.InfoToConsole($"Target Storetype: {newImportSettings.TargetStoreType}");
                            Output.InfoToConsole($"Target StoreID: {newImportSettings.TargetStore}");
                            if (isCopy)
                            {
                                Output.InfoToConsole("Import Mode: Copy");
                            }
                            if (!isCopy)
                            {
                                Output.InfoToConsole("Import Mode: Move");
                            }
                            Output.InfoToConsole("Topic: " + topic);
                            Output.InfoToConsole("Recording Alias: " + recordingAlias);
                            Output.InfoToConsole("Record Name: " + recordName);
                            Output.InfoToConsole("SystemID: " + systemId);
                            Output.InfoToConsole("SystemAlias: " + systemIdAlias);
                            Output.InfoToConsole("Address: " + address);
                            Output.InfoToConsole("Latitude: " + latitude);
                            Output.InfoToConsole("Longitude: " + longitude);
                            Output.TextBlockToConsole("ImportSettings", true);
                            Console.WriteLine();
                            // Answering no decrements the step to 8, so the longitude prompt
                            // appears again and the summary follows it.
                            if (Output.InputChoiceYesNo("Is the data Provided valid?"))
                            {
                                // A system ID that is not a valid GUID is shown in the summary but
                                // not applied; the setting keeps the ID read from the file or the
                                // fallback.
                                if (Guid.TryParse(systemId, out Guid systemGuid))
                                {
                                    newImportSettings.SystemID = systemGuid;
                                }
                                newImportSettings.CopySourceData = isCopy;
                                newImportSettings.Topic = topic;
                                newImportSettings.RecordingAlias = recordingAlias;
                                newImportSettings.RecordName = recordName;
                                newImportSettings.SystemIDAlias = systemIdAlias;
                                newImportSettings.Location.Address = address;
                                newImportSettings.Location.Latitude = latitude;
                                newImportSettings.Location.Longitude = longitude;
                                configStep++;
                                break;
                            }
                            configStep--;
                            break;
                    }
                }
                catch (GoBackException)
                {
                    configStep--;
                    if (configStep < 0)
                    {
                        throw new OperationCanceledException();
                    }
                }
            }
        }
        /// <summary>
        /// Asks the running provider to reload historical streams for the import's target storage,
        /// using the host broker from the configuration and the provider's topic and GUID.
        /// FirstOrDefault gives null when no broker file matches the host GUID. Any exception is
        /// swallowed, so the reload request never changes the import's outcome.
        /// </summary>
        private void SendUpdateToStorageProvider(TwinCAT.Analytics.StorageProvider.DataImport.DataImportSettings importSettings)
        {
            try
            {
                ASPConfigSettings_V2 settings = ReadASPConfigSettings();
                var brokerSettings = ASPMqttConnectionSettings.ReadBroker().FirstOrDefault(b => b.BrokerGuid == settings.MQTTBrokerGuid);
                var storageProviderClient = new TcAlyStorageProviderInstanceClient(new TcIoTClientInstanceFactory());
                storageProviderClient.MainTopic = settings.ProviderSettings.ProviderMainTopic;
                storageProviderClient.ProviderGuid = settings.ProviderSettings.ProviderGuid;
                storageProviderClient.Init(new TwinCAT.IoT.MQTT.TcIoTCommunication_MQTT(brokerSettings), "");
                storageProviderClient.SendReloadHistoricalStreamsCmd(false, importSettings.TargetStore);
            }
            catch (Exception)
            {
            }
        }
        #endregion
    }
}
