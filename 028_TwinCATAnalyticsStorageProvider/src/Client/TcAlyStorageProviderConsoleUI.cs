/*
 * Runs the storage provider client from a console in two ways: as an interactive menu loop, or
 * through public methods that each perform one action. Both ways share two helper objects created
 * in the constructor. The server helper handles local provider, broker and storage configs and
 * data import. The client helper keeps connection settings, selects a provider and sends pipeline,
 * recording and historical-stream commands. The command methods rely on whatever connection a
 * Connect overload left in the client helper, and Close disconnects it. Configuration methods
 * return 0 on success and -1 after printing the exception.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Runtime.InteropServices;
using TwinCAT.Analytics.StorageProvider.ASP_Enum;
using TwinCAT.Analytics.StorageProvider.Communication.Client;
using TwinCAT.Analytics.StorageProvider.DataImport;
using TwinCAT.Analytics.StorageProvider.Payload;
using TwinCAT.Analytics.StorageProvider.Payload.Cmd;
using TwinCAT.Analytics.StorageProvider.Settings;
using TwinCAT.IoT;
using TwinCAT.IoT.Communication;
using TwinCAT.IoT.Definition.Interop;
using TwinCAT.IoT.MQTT;

namespace TwinCAT.Analytics.StorageProvider.Client
{

	/// <summary>
	/// Apart from the help text and the two helpers, all menu position lives in locals of Launch,
	/// so each call to Launch starts again at the main menu.
	/// </summary>
	public class TcAlyStorageProviderConsoleUI
	{
		/// <summary>
		/// Built once in the constructor and read only by Help; the text is printed as is, and
		/// nothing in this class parses the option names it lists.
		/// </summary>
		private string[] HelpLines;

		#region 'Constructor'

		/// <summary>
		/// Each UI instance gets its own pair of helpers, so connection settings held by one
		/// instance are never seen by another.
		/// </summary>
		public TcAlyStorageProviderConsoleUI()
		{
			Server_Functions = new Functions_Server();
			Client_Functions = new Functions_Client();

			HelpLines = CreateHelpLines();
		}

		/// <summary>
		/// Getter-only and assigned once in the constructor; the same instance serves every server
		/// menu entry and every configuration method below.
		/// </summary>
		private Functions_Server Server_Functions { get; }
		/// <summary>
		/// ReadConfig or SetConnectionSetting is followed by a separate Connect call with no
		/// arguments, so this instance keeps settings between calls; Close disconnects through this
		/// same instance.
		/// </summary>
		private Functions_Client Client_Functions { get; }

		/// <summary>
		/// Hands a substitute instance client through to the client helper, so internal tests can
		/// drive the command methods with it.
		/// </summary>
		internal void InjectInstanceClientForTesting(
			ITcAlyStorageProviderInstanceClient instanceClient)
		{
			Client_Functions.InjectInstanceClientForTesting(instanceClient);
		}

		#endregion

		#region 'UiSequene'

		/// <summary>
		/// These task strings share the switch in Launch with the one-letter commands b, c and q,
		/// so a new task name must not clash with input meant for another case.
		/// </summary>
		private const string MainMenuTask = "menu";
		private const string MainMenuTaskClient = "menuClient";
		private const string MainMenuTaskServer = "menuSrv";

		/// <summary>
		/// Works as a state machine keyed on the string task. Each pass handles one task. A menu
		/// case reads the next task from the user: a number runs a function and stays on that menu,
		/// while other text is left as typed for the next pass to dispatch to b, c, q or default.
		/// Only q ends the loop; every exception is caught inside it and the current menu is shown
		/// again.
		/// </summary>
		public void Launch()
		{
			bool doLoop = true;
			string task = MainMenuTask;
			// Remembers the active submenu so that c, unknown input and errors return to it;
			// Unknown stands for the main menu.
			MenuType menuType = MenuType.Unknown;

			// Carries a value between client menu functions: the client helper may change it
			// through ref, and it is handed to every menu prompt. Choosing b, or running any
			// server function, resets it to empty.
			string pipeline = string.Empty;

			// The screen is cleared once here; every later clear goes through the c task.
			Console.Clear();
			Output.TitleToConsole("TwinCAT Analytics Storage Provider");

			while (doLoop)
			{
				try
				{
					switch (task)
					{
						case MainMenuTask:

							Output.MenuToConsole("Main Menu", 
								["", 
								"1  :   Local Provider Configurator", 
								"", 
								"2  :   Provider Client", 
								"", 
								"c  :   Clear Screen", 
								"q  :   Exit Program"]);

							// The typed text replaces task, so non-numeric input such as q or c is
							// handled on the next pass by its own case.
							task = Output.InputString("Please enter a task", pipeline);

							// Only 1 and 2 switch menus, both through c so the screen is cleared
							// before the submenu appears. For any other number, such as 7, task
							// stays "7" and the next pass reports it through default and redraws
							// the main menu.
							if (int.TryParse(task, out int menuIdx))
							{
								switch (menuIdx)
								{
									case 1:
										menuType = MenuType.ServerCfg;
										task = "c";
										break;
									case 2:
										menuType = MenuType.Client;
										task = "c";
										break;
								}
								break;
							}
							break;

						case MainMenuTaskServer:
							// This list is display text only; the numbers are interpreted by
							// Server_Functions.ExecuteFunction, so it must be kept in step with
							// that method by hand.
							Output.MenuToConsole("Main Menu Local Provider Configurator", [
								"1  :   Create Local Provider Config",
								"2  :   Read Local Provider Config",
								"",
								"10 :   Create Data Message Broker Config",
								"11 :   Read Data Message Broker Configs",
							"12 :   Reset Host Message Broker",
							"13 :   Delete Data Message Broker Config",
							"",
							"20 :   Create Storage Config",
								"21 :   Read Storage Configs",
								"22 :   Reset Master Storage",
								"23 :   Delete Storage Config",
								"",
								"30 :   Start Local Provider Service",
							"31 :   Stop Local Provider Service",
							"32 :   Status Local Provider Service",
							"",
								"40 :\tImport Data",
								"",
								"b  :   Back to Start",
								"c  :   Clear Screen",
							"q  :   Exit Program"]);

							task = Output.InputString("Please enter a task", pipeline);

							// Any number is handed to ExecuteFunction unfiltered, and task is
							// reset so the server menu reappears; text such as b falls through to
							// its own case on the next pass.
							if (int.TryParse(task, out int srvIdx))
							{
								Server_Functions.ExecuteFunction(srvIdx);

								// Cleared after every server function, so a value left by the
								// client menu never reaches a prompt here.
								pipeline = string.Empty;

								task = MainMenuTaskServer;
								break;
							}
							break;

						case MainMenuTaskClient:
							// Prints the recorder alias and GUID currently held by the client
							// helper each time this menu is drawn.
							Output.TextToConsole($"RecorderAlias:{Client_Functions.InternalRecorderAlias} - [{Client_Functions.InternalRecorderGuid}]");
							// As with the server menu, the numbers are interpreted by
							// Client_Functions.ExecuteFunction; this text only displays them.
							Output.MenuToConsole("Main Menu Provider Client", [
								"",
								"1  :   Use Local Provider",
								"2  :   Connect",
								"3  :   Disconnect",
								"",
								"10 :   Select Provider",
								"",

								"15 :   Load Config (RecorderSettings)",

								"",
								"21 :   Start RuleEngine Pipeline",
								"22 :   Stop RuleEngine Pipeline",
								"23 :   Restart Rule of RuleEngine Pipeline",
								"",
								"31 :   Start Pipeline",
								"32 :   Stop Pipeline",
								"",

								"33 :   Start Historical Stream",
								"34 :   Stop Historical Stream",
								"35 :   Set Historical Stream Parameter",

								"",

								"36 :   Is Pipeline Active",

								"",


							"40 :   Cancel All Pipelines",
								"41 :   Cancel All Historical Streams",
								"",
								"",
								"50 :   Delete Recordings older than specific date of an historical stream (optional)",
								"",

								"b  :   Back to Start",
								"c  :   Clear Screen",
							"q  :   Exit Program"]);

							task = Output.InputString("Please enter a task", pipeline);

							if (int.TryParse(task, out int index))
							{
								// Passed by ref so a client function can update the value handed
								// to the next prompt; unlike the server branch, it is not cleared
								// here.
								Client_Functions.ExecuteFunction(index, ref pipeline);
								task = MainMenuTaskClient;
								break;
							}
							break;

						// Leaves any submenu: it clears the carried value and the menu state, then
						// goes through c so the cleared screen shows the main menu.
						case "b":
							pipeline = string.Empty;
							menuType = MenuType.Unknown;

							task = "c";
							break;

						// MenuSelection turns menuType back into the task of the active menu, so c
						// clears the screen but keeps the user where they were.
						case "c":
							Console.Clear();
							Output.TitleToConsole("TwinCAT Analytics Storage Provider");

							task = MenuSelection(menuType);
							break;

						// Disconnects through Close before ending the loop; Launch returns after
						// this pass.
						case "q":
							Output.InfoToConsole("Exiting ...");
							Close();
							doLoop = false;
							break;

						// Any unmatched text lands here, including numbers the main menu does not
						// use; the user stays in the current menu.
						default:
							Output.InfoToConsole("Please try again. The task '" + task + "' does not exist");

							task = MenuSelection(menuType);
							break;
					}
				}
				catch (Exception ex)
				{

					// A cancelled operation gets a short notice instead of the full exception
					// output. In either case the loop resumes at the active menu, with pipeline
					// left unchanged.
					if (ex is System.OperationCanceledException)
					{
						Output.InfoToConsole($"\n\nThe operation was cancled!");
					}
					else
					{
						Output.ExceptionToConsole(ex);
					}

					task = MenuSelection(menuType);
				}
			}

		}

		/// <summary>
		/// Only the client helper is disconnected; nothing here cleans up the server helper. Both q
		/// and external callers of the public methods reach this.
		/// </summary>
		public void Close()
		{
			Client_Functions.Disconnect();

		}

		/// <summary>
		/// Only prints the prepared text and needs no connection.
		/// </summary>
		public void Help()
		{
			Output.TextBlockToConsole(HelpLines);
		}

		#endregion

		#region 'Connect Public'
		/// <summary>
		/// Connects with the local provider's settings; unlike the overloads below, this method
		/// itself makes no CreateInstanceProvider or SelectClient call.
		/// </summary>
		public int Connect()
		{
			return Client_Functions.UseLocalProvider();
		}

		public int Connect(
			string configPath,
			string providerGuid)
		{

			// Loads the config file into the client helper first; the shared private Connect then
			// uses whatever settings that left.
			Client_Functions.ReadConfig(configPath);

			return Connect(providerGuid);
		}

		public int Connect(
			string broker,
			int port,
			string user,
			string pwd,
			string ca,
			string cert,
			string key,
			string key_pwd,
			string providerGuid)
		{
			// Builds settings from explicit broker and certificate arguments and stores them in
			// the client helper before the shared connect step.
			ConnectionSettings connSettings = Client_Functions.CreateConnectionSetting(
				broker,
				port,
				user,
				pwd,
				ca,
				cert,
				key,
				key_pwd);

			Client_Functions.SetConnectionSetting(connSettings);

			return Connect(providerGuid);
		}

		/// <summary>
		/// A result of 0 counts as connected, and only then is the instance provider created and
		/// the provider with the given GUID selected. Any other result is returned untouched, with
		/// nothing selected. Guid.Parse throws FormatException for text that is not a GUID, and
		/// this method does not catch it.
		/// </summary>
		private int Connect(string providerGuid)
		{
			int connected = Client_Functions.Connect();

			if (connected == 0)
			{
				Client_Functions.CreateInstanceProvider();
				Client_Functions.SelectClient(Guid.Parse(providerGuid));
			}

			return connected;
		}
		#endregion

		#region 'Public'

		// Server


		public int CreateLocalProviderConfig(string mainTopic, string comment, bool eventLogTrace, bool debugLog, Guid broker, Guid storage, Guid providerGuid)
		{
			// Any exception is printed with a context line and turned into -1, so callers get a
			// status code rather than an exception.
			try
			{

				// An empty GUID is replaced by a freshly generated one. The helper takes
				// providerGuid as its third argument, ahead of the two bool flags, which differs
				// from this method's own parameter order.
				if (providerGuid == Guid.Empty) providerGuid = Guid.NewGuid();
				Server_Functions.CreateLocalProviderConfig(mainTopic, comment, providerGuid, eventLogTrace, debugLog, broker, storage);
			}
			catch (Exception ex)
			{
				Output.ExceptionToConsole(ex, "Error creating local provider config");
				return -1;
			}
			return 0;
		}

		/// <summary>
		/// Gathers every option a storage config might need into one value; CreateStorageConfig
		/// reads only the fields its storage type uses and ignores the rest.
		/// </summary>
		public struct StorageCLIInfos
		{
			public string storageName;
			public string storageComment;
			public string folderPath;
			public int maxDuration;
			public long maxWriteLen;
			public int fileSizeThresholdMB;
			public int decimalPlaces;
			public string timestampFormat;
			public string fileEncoding;
			public string arrayMode;
			public string server;
			public string database;
			public string user;
			public string pwd;
			/// <summary>
			/// Kept as text because InfluxDB and PostgreSQL receive it as a string, while Apache
			/// IoTDB parses it with Int32.Parse; the default "" fails that parse, so an IoTDB
			/// config without a port ends in -1.
			/// </summary>
			public string port;
			public string org;
			public string bucket;
			public string token;
			public string containerName;
			public string connString;
			public SecurityProtocolType tlsType;
			public int poolSize;
			/// <summary>
			/// Supplies the defaults for fields a caller leaves unset. Only new StorageCLIInfos()
			/// runs this constructor; default(StorageCLIInfos) or a fresh array element leaves the
			/// strings null and the numbers 0 instead.
			/// </summary>
			public StorageCLIInfos()
			{
				storageName = "";
				storageComment = "";
				folderPath = "";
				maxDuration = 120;
				maxWriteLen = 2048;
				fileSizeThresholdMB = 100;
				// The help text describes -1 as unlimited decimal places for CSV.
				decimalPlaces = -1;
				timestampFormat = "yyyy-MM-dd HH:mm:ss.fff";
				fileEncoding = "UTF8";
				arrayMode = "Single";
				server = "";
				database = "";
				user = "";
				pwd = "";
				port = "";
				org = "";
				bucket = "";
				token = "";
				containerName = "";
				connString = "";
				// Read only by the AzureBlob case.
				tlsType = SecurityProtocolType.Tls12;
				// Read only by the Apache IoTDB case.
				poolSize = 2;
			}
		}

		public int CreateMessageBrokerConfig(string alias, string broker, int port, string user, string pwd, string ca, string cert, string key, string key_pwd, out Guid brokerGuid)
		{
			// Set first, so brokerGuid is Guid.Empty whenever the method returns -1.
			brokerGuid = Guid.Empty;
			try
			{
				// Certificate mode is switched on only by a non-empty CA path. Cert, key and key
				// password are copied as given, so a client certificate passed without a CA leaves
				// WithCertificates false.
				ConnectionSettings connSetting = new ConnectionSettings
				{
					Broker = broker,
					BrokerPort = port,
					UserID = user,
					Password = pwd,
					CA_Certificate = ca,
					Cert_Certificate = cert,
					Key_Certificate = key,
					Key_Pwd = key_pwd,
					WithCertificates = !string.IsNullOrEmpty(ca)
				};
				brokerGuid = Server_Functions.CreateBrokerConfig(alias, connSetting);
			}
			catch (Exception ex)
			{
				Output.ExceptionToConsole(ex, "Error creating message broker config");
				return -1;
			}
			return 0;
		}

		public int CreateStorageConfig(eStoreType type, StorageCLIInfos infos, out Guid storageGuid)
		{
			// Remains Guid.Empty unless a config was stored, which includes every path that
			// returns -1.
			storageGuid = Guid.Empty;

			try
			{
				SlaveSettings newConfig = null;
				// Each case reads the fields of infos its type uses. File types take folderPath,
				// maxDuration and fileSizeThresholdMB, and CSV adds the formatting options.
				// Database types take server, credentials and maxWriteLen. AzureBlob takes the
				// container, connection string and TLS type.
				switch (type)
				{
					case eStoreType.AnalyticsFile:
						newConfig = Server_Functions.CreateStorageSettings_AlyFile(infos.storageName, infos.storageComment, infos.folderPath, infos.maxDuration, infos.fileSizeThresholdMB);
						break;
					case eStoreType.CSVFile:
						newConfig = Server_Functions.CreateStorageSettings_CsvFile(infos.storageName, infos.storageComment, infos.folderPath, infos.maxDuration, infos.fileSizeThresholdMB, infos.decimalPlaces, infos.timestampFormat, infos.fileEncoding, infos.arrayMode);
						break;
					case eStoreType.MsSQL_Plain:
						newConfig = Server_Functions.CreateStorageSettings_MsSQLPlain(infos.storageName, infos.storageComment, infos.server, infos.database, infos.user, infos.pwd, infos.maxWriteLen);
						break;
					case eStoreType.MsSQL:
						newConfig = Server_Functions.CreateStorageSettings_MsSQLBinary(infos.storageName, infos.storageComment, infos.server, infos.database, infos.user, infos.pwd, infos.maxWriteLen);
						break;
					case eStoreType.InfluxDB_Plain:
						newConfig = Server_Functions.CreateStorageSettings_InfluxDB(infos.storageName, infos.storageComment, infos.server, infos.port, infos.org, infos.bucket, infos.user, infos.pwd, infos.token, infos.maxWriteLen);
						break;
					case eStoreType.AzureBlob:
						newConfig = Server_Functions.CreateStorageSettings_AzureBlob(infos.storageName, infos.storageComment, infos.containerName, infos.connString, infos.tlsType, infos.maxDuration, infos.maxWriteLen);
						break;
					case eStoreType.PostgreSQL:
						newConfig = Server_Functions.CreateStorageSettings_PostgreSQL(infos.storageName, infos.storageComment, infos.server, infos.database, infos.port, infos.user, infos.pwd, infos.maxWriteLen);
						break;
					case eStoreType.Apache_IoTDB:
						// Int32.Parse throws FormatException on an empty or non-numeric port; the
						// catch below turns that into -1.
						newConfig = Server_Functions.CreateStorageSettings_ApacheIoTDB(infos.storageName, infos.storageComment, infos.server, Int32.Parse(infos.port), infos.user, infos.pwd, infos.poolSize, infos.maxWriteLen);
						break;
				}

				// A store type with no case above leaves newConfig null and is reported through
				// the same catch as any other failure, so it also returns -1 with the
				// not-supported message.
				if (newConfig != null)
				{
					// Only the built settings reach the server helper, which returns the GUID of
					// the stored config.
					storageGuid = Server_Functions.CreateStorageConfig(newConfig);
				}
				else
				{
					throw new Exception("Storage type not supported");
				}
			}
			catch (Exception ex)
			{
				Output.ExceptionToConsole(ex, "Error creating storage config");
				return -1;
			}
			return 0;
		}

		// Client
		public int StartPipeline(string pipeline)
		{
			// The result of TryParse is not checked: text that is not a GUID, or null, leaves
			// pipelineGuid as Guid.Empty, and a command for that empty GUID is still passed on.
			Guid.TryParse(pipeline, out var pipelineGuid);
			TcIoTAlySPRuleEnginePipeline_Cmd cmd = Client_Functions.CreatePipelineCommand(pipelineGuid);

			return Client_Functions.StartPipeline(cmd);
		}

		public int StartPipelineFromFile(string configFilePath)
		{
			// A null command from the file reader returns -1 before anything reaches
			// StartPipeline.
			TcIoTAlySPRuleEnginePipeline_Cmd cmd = Client_Functions.ReadPipelineConfigFromFile(configFilePath);

			if (cmd == null)
			{
				return -1;
			}

			// The command type is forced to Start, whatever type the loaded command carried.
			cmd.CommandType = TcIoTAlySPRuleEnginePipelineCommandType.Start;

			return Client_Functions.StartPipeline(cmd);
		}

		public int StopPipeline(string pipeline)
		{
			Guid.TryParse(pipeline, out var pipelineGuid);
			// Built exactly as in StartPipeline; only the helper method called makes this one a
			// stop.
			TcIoTAlySPRuleEnginePipeline_Cmd cmd = Client_Functions.CreatePipelineCommand(pipelineGuid);

			return Client_Functions.StopPipeline(cmd);
		}

		public int RestartRule(string pipeline, int ruleID)
		{
			Guid.TryParse(pipeline, out var pipelineGuid);
			TcIoTAlySPRuleEnginePipeline_Cmd cmd = Client_Functions.CreatePipelineCommand(pipelineGuid);
			// The rule number travels in the command's Payload; an unparsable pipeline string
			// again yields Guid.Empty.
			cmd.Payload = ruleID;

			return Client_Functions.RestartRule(cmd);
		}

		public int StartRecord(string configAlias)
		{
			// Fetches from the client helper the record command stored under this alias; the next
			// overload does the same by numeric ID.
			TcIoTAlySPRecordData_Cmd startRecord_Cmd = Client_Functions.GetConfigRecordDataCmd(configAlias);

			return Client_Functions.StartRecord(startRecord_Cmd);
		}

		public int StartRecord(int configID)
		{
			TcIoTAlySPRecordData_Cmd startRecord_Cmd = Client_Functions.GetConfigRecordDataCmd(configID);

			return Client_Functions.StartRecord(startRecord_Cmd);
		}

		public int StartRecord(
			string alias,
			string recordName,
			string topic,
			int duration,
			string ringBuff,
			int ringBuffPara,
			string dataFormat,
			string recMode,
			string symbols,
			string storage,
			string broker)
		{
			// Storage and broker strings that are not GUIDs become Guid.Empty rather than failing,
			// and the command is built with those values.
			Guid.TryParse(storage, out var storageGuid);
			Guid.TryParse(broker, out var brokerGuid);

			TcIoTAlySPRecordData_Cmd startRecord_Cmd = Client_Functions.CreateRecordCommand(
				alias, recordName, topic, duration, ringBuff, ringBuffPara, dataFormat, recMode, symbols, storageGuid, brokerGuid);

			return Client_Functions.StartRecord(startRecord_Cmd);
		}

		public int StopRecord(string configAlias)
		{
			// Same lookup as the alias-based StartRecord; the resulting command goes to StopRecord
			// instead.
			TcIoTAlySPRecordData_Cmd startRecord_Cmd = Client_Functions.GetConfigRecordDataCmd(configAlias);

			return Client_Functions.StopRecord(startRecord_Cmd);
		}

		public int StopRecord(int configID)
		{
			TcIoTAlySPRecordData_Cmd startRecord_Cmd = Client_Functions.GetConfigRecordDataCmd(configID);

			return Client_Functions.StopRecord(startRecord_Cmd);
		}

		public int StopRecord(
			string alias,
			string recordName,
			string topic,
			int duration,
			string ringBuff,
			int ringBuffPara,
			string dataFormat,
			string recMode,
			string symbols,
			string storage,
			string broker)
		{
			// Builds the command from the same eleven arguments as the matching StartRecord
			// overload, with the same Guid.Empty fallback; only the helper call differs.
			Guid.TryParse(storage, out var storageGuid);
			Guid.TryParse(broker, out var brokerGuid);

			TcIoTAlySPRecordData_Cmd startRecord_Cmd = Client_Functions.CreateRecordCommand(
				alias, recordName, topic, duration, ringBuff, ringBuffPara, dataFormat, recMode, symbols, storageGuid, brokerGuid);

			return Client_Functions.StopRecord(startRecord_Cmd);
		}

		public int CancelAllRecordings()
		{
			return Client_Functions.Cancel_AllRecordData();
		}

		public int GetHistoricalData(
			string systemID,
			string topic,
			string layout,
			long recID,
			long startTime,
			long endTime,
			uint maxSampleCnt,
			long usrSampleTime,
			string outputFormat,
			string resultTopic,
			string symMode,
			string symbols)
		{
			// All twelve arguments go straight into the command. The help text gives start and end
			// times in ns and usrSampleTime in ms, where -1 means the recorded sample time.
			TcIoTAlySPGetHistorical_Cmd historical_Cmd = Client_Functions.CreateGetHistoricalCommand(systemID, topic, layout, recID, startTime, endTime, maxSampleCnt, usrSampleTime, outputFormat, resultTopic, symMode, symbols);

			return Client_Functions.GetHistoricalData(historical_Cmd);
		}

		public int StopHistoricalStream(string resTopic)
		{
			// A stream is named only by its result topic, so stopping it needs nothing else.
			return Client_Functions.StopHistoricalData(resTopic);
		}

		public int UpdateHistoricalStream(string resultTopic, uint maxSampleCnt, long usrSampleTime, int maxPackSize, int sendduration)
		{
			// Packs the new sample count, sample time, package size and send interval with the
			// result topic that names the stream, then passes them to the client helper.
			TcIoTAlySPSetGetHistoricalState_Cmd historical_Cmd = Client_Functions.CreateHistoricalStateCommand(resultTopic, maxSampleCnt, usrSampleTime, maxPackSize, sendduration);
			return Client_Functions.SetHistoricalStreamParameter(historical_Cmd);
		}

		public int CancelAllHistoricalStreams()
		{
			return Client_Functions.Cancel_AllHistoricalData();
		}

		public int Delete_AllHistoricalDataOlderThan(DateTime time, string toDeleteStreamTopic)
		{
			// Passes the cutoff time and the stream topic straight to the client helper, which
			// returns the status.
			return Client_Functions.Delete_AllHistoricalDataOlderThan(time, toDeleteStreamTopic);
		}

		public int StartDataImport(string sourceDataPath, string targetStoreType,
			string targetStore, string copySourceData, string topic, string recordAlias,
			string recordName, string systemID, string systemIDAlias,
			string adress = "", string latitude = "0.0", string longitude = "0.0")
		{
			// Nine required arguments are checked for null, empty or whitespace; any miss returns
			// 1 without calling the server helper. The address and coordinates are optional, go
			// through unchecked and default to empty text and "0.0". This failure code is 1, not
			// the -1 used by the config methods.
			if(string.IsNullOrWhiteSpace(sourceDataPath)
				|| string.IsNullOrWhiteSpace(targetStoreType) 
				|| string.IsNullOrWhiteSpace(targetStore) 
				|| string.IsNullOrWhiteSpace(copySourceData) 
				|| string.IsNullOrWhiteSpace(topic) 
				|| string.IsNullOrWhiteSpace(recordAlias) 
				|| string.IsNullOrWhiteSpace(recordName) 
				|| string.IsNullOrWhiteSpace(systemID) 
				|| string.IsNullOrWhiteSpace(systemIDAlias))
			{
				return 1;
			}
			return Server_Functions.ExcecuteDataImport(sourceDataPath, targetStoreType, targetStore, copySourceData, topic, recordAlias, recordName, systemID, systemIDAlias, adress, latitude, longitude);
		}

		#endregion

		#region 'Helper'

		/// <summary>
		/// Returns the fixed text Help prints, including usage samples; the option names are
		/// documentation only and nothing in this class matches them against input.
		/// </summary>
		private string[] CreateHelpLines()
		{
			return ["################################################### Attribute list #################################################",
				"  -Help / -H / -?                        : Returns description of all supported attributes",
				"",
				"# Windows Powershell info #",
				"Add a '&' before the path to ececute (See in samples)",
				"# Configuration setting attributes #",
				"  -CreateASPConfig                       : Create new Analytics Storage Provider Settings XML",
				"  -MainTopic <mainTopic>                 : Analytics Storage Provider Main Topic",
				"  -Comment <comment>                     : Analytics Storage Provider Comment",
				"  -EventLogTrace <True|False>            : Trace to EventLog",
				"  -DebugLog <True|False>                 : Additional DebugLog",
				"  -StorageConnString <connString>        : Connectionsstring or path to the Storage",
				"  -TlsType <Tls1.0|Tls1.1|Tls1.2>        : Tls type. Used with AzureBlob",
				"  -MaxDuration <duration (sec)>          : Max duration of one TAY-File",
				"  -MaxWriteLen <writeLen (bytes)>        : Max length of write data chunks",
				"",
				"# Broker / Storage configuration attributes #",
				"  -CreateBrokerConfig                    : Create a new message broker config (uses -Broker, -Port, -User, -Pwd, -CA, -Cert, -Key_Cert, -Key_Pwd)",
				"  -CreateStorageConfig                   : Create a new storage config",
				"  -StorageType <type>                    : AnalyticsFile, Apache_IoTDB, AzureBlob, CSVFile, InfluxDB_Plain, MsSQL, MsSQL_Plain, PostgreSQL",
				"  -StorageName <name>                    : Name of the storage (default: Storage_<type>_<timestamp>)",
				"  -StorageComment <comment>              : Comment of the storage",
				"  -StorageFolderPath <path>              : Alias of -StorageConnString for file based storages",
				"  -FileSizeThresholdMB <MB>              : File size threshold (default 100)",
				"  -DecimalPlaces <n>                     : Decimal places for CSV (default -1 = unlimited)",
				"  -TimestampFormat <format>              : Timestamp format for CSV (default yyyy-MM-dd HH:mm:ss.fff)",
				"  -FileEncoding <encoding>               : File encoding for CSV (default UTF8)",
				"  -ArrayMode <mode>                      : Array mode for CSV (default Single)",
				"  -Server <server>                       : Database server",
				"  -Database <database>                   : Database name",
				"  -StoragePort <port>                    : Database port",
				"  -StorageUser <user>                    : Database user",
				"  -StoragePwd <password>                 : Database password",
				"  -Org <org>                             : InfluxDB organization",
				"  -Bucket <bucket>                       : InfluxDB bucket",
				"  -Token <token>                         : InfluxDB token (instead of user/password)",
				"  -ContainerName <name>                  : AzureBlob container name",
				"  -PoolSize <n>                          : Connection pool size (default 2)",
				"",
				"# Configure attributes #",
				"  -LocalProvider                         : Use connection settings of local installed Analytics Storage Provider",
				"  -ConfigFile <path>                     : Use all configurations from generated Config file of the Storage Provider Recorder Window",
				"  -ProviderGuid <guid>                   : Guid of the StorageProvide which has to be used",
				"  -ConfigCmdID <id>                      : ID of the preconfigured record cmd inside of the config file",
				"  -ConfigCmdAlias <alias>                : Alias name of the preconfigured record cmd inside of the config file",
				"",
				"# Connection attributes #",
				"  -Broker /-Host <hostname>              : Hostname or IP address of the used Broker",
				"  -Port <port>                           : Port of the Proker default 1883",
				"  -User <username>                       : Username for connect",
				"  -Password / -Pwd <password>            : Password for connect",
				"  -CA <path>                             : Path to the CA Certificat for connect",
				"  -Cert <path>                           : Path to the Certificat for connect",
				"  -Key_Cert <path>                       : Path to the Key File for connect",
				"  -Key_Pwd <password>                    : Password for the Key File for connect",
				"",
				"# Function attributes #",
				"  -StartPipeline                         : Sends a StartRuleEnginePipeline command",
				"  -StopPipeline                          : Sends a StopRuleEnginePipeline command",
				"  -StartRecord                           : Sends a StartRecord command",
				"  -StopRecord                            : Sends a StopRecord command",
				"  -IsRecordingActive                     : Check if a recording ist actual running",
				"  -GetHistorical                         : Sends a GetHistoricalData command",
				"  -StopHistorical                        : Sends a StopHistoricalData command",
				"  -UpdateHistorical                      : Sends a HistoricalUpdate command",
				"  -CancelAllRec                          : Sends a Cancel command to cancel all running Pipelines",
				"  -CancelAllHist                         : Sends a Cancel command to cancel all historical streams",
				"",
				"# Record Start/Stop attributes #",
				"  -PipelineGuid <guid>                   : Guid of the RuleEngine Pipeline",
				"  -Alias <alias>                         : Alias name for the recording",
				"  -RecName <record>                      : Alias name for the record",
				"  -Topic <topic>                         : Topic which has to be recorded",
				"  -DataFormat <Bin|Json>                 : Dataformat of the live data stream",
				"  -Duration <seconds>                    : Duration of the recording",
				"  -Ringbuffer <None|TimeBased|DataBased> : Ringbuffer mode. Default is None",
				"  -RinbufferPara <minutes/MB>            : Ringbuffer parameter in minutes or megabyte",
				"  -Mode <All|Subset>                     : Mode of the recording. Record all symbols or a subset of symbols",
				"  -Symbols / -Sym <Symbol1,Symbol2>      : Symbol name list comma separated",
				"  -RecorderGuid <guid>                   : Guid of the Recorder Window",
				"  -Storage <guid>                        : Guid of the Storage",
				"  -SubBroker <guid>                      : Guid of the SubBroker",
				"",
				"# Historical Stream Start/Stop attributes #",
				"  -SystemID <systemID guid>              : SystemID of the recorded stream",
				"  -Topic <topic>                         : Topic which has to be streamed",
				"  -Layout <layout guid>                  : Layout of the recorded stream",
				"  -RecordID <id>                         : ID of the record which has to be streamed",
				"  -StartTime <time ns>                   : StartTime of the record",
				"  -EndTime <time ns>                     : EndTime of the record",
				"  -MaxSamples <samples>                  : Max sample count default 5000",
				"  -UsrSampleTime <ms>                    : User sampletime -1 recorded sampletime",
				"  -DataFormat <Bin|Json>                 : Dataformat of the data stream",
				"  -ResultTopic <topic>                   : Topic where the data will be streamed",
				"  -Mode <All|Subset>                     : Mode of the streaming. Stream all Symbols or a subset of symbols",
				"  -Symbols / -Sym <Symbol1,Symbol2>      : Symbol name list comma separated",
				"",
				"# Historical Stream Update attributes #",
				"  -MaxSamples <samples>                  : Max sample count default 5000",
				"  -UsrSampleTime <ms>                    : User sampletime -1 recorded sampletime",
				"  -MaxPackSize <samples>                 : Max message size in kilobytes",
				"  -SendDuration <ms>                     : Send duration between messages in ms",
				"  -ResultTopic <topic>                   : Topic where the data will be streamed",
				"",
				"# DataImport attributes #",
				" -SourcePath <path>\t\t\t\t\t  : Path to the Analyticsfile folder",
				" -StorageType <type>                     : StorageType (AnalyticsFile, AzureBlob, MsSQL_Binary, InfluxDB_Plain, MsSQL_Plain, CSV, PostgreSQL)",
				" -CopyData <bool>\t\t\t\t\t\t  : True = Copy, False = Move",
				" -SysIDAlias <string>\t\t\t\t\t  : Alias of the System e.g. a name",
				" -Address <string>\t\t\t\t\t\t  : Address of the data origin (Optional)",
				" -Latitude <float>\t\t\t\t\t\t  : Latitude of the data origin (Optional)",
				" -Longitude <float>\t\t\t\t\t  : Longitude of the data origin (Optional)",
				"",
				"################################################### Samples #################################################",
				"---------- Create Broker Config ---------",
				"TwinCAT.Analytics.StorageProvider.Client ",
				"     -CreateBrokerConfig ",
				"          -Broker 172.17.62.135 ",
				"          -Port 1883 ",
				"          -User tcanalytics ",
				"          -Pwd 123 ",
				"",
				"---------- Create Storage Config ---------",
				"TwinCAT.Analytics.StorageProvider.Client ",
				"     -CreateStorageConfig ",
				"          -StorageType CSVFile ",
				"          -StorageName MyCsvStorage ",
				"          -StorageFolderPath /data/csv ",
				"          -MaxDuration 120 ",
				"",
				"---------- Start Record with local ASP ---------",
				"TwinCAT.Analytics.StorageProvider.Client ",
				"     -localprovider ",
				"     -startrecord ",
				"          -alias cmdTest ",
				"          -recname cmdRec1 ",
				"          -topic TestSignals/TestStream ",
				"          -dataformat Bin ",
				"          -Duration 30 ",
				"          -mode Subset ",
				"          -Symbols Variables.fCosine,Variables.fSine",
				"",
				"---------- Start Record Config File ---------",
				"TwinCAT.Analytics.StorageProvider.Client ",
				"     -ConfigFile \"C:\\Users\\User\\AppData\\Roaming\\Privalix\\TwinCAT Analytics Storage Provider\\TcAnalyticsStorageProvider_Recorder.xml\"",
				"     -ProviderGuid 76141a7f-e580-4281-99d8-1b8a75ca014d ",
				"     -startrecord ",
				"     -ConfigCmdAlias cmdTest ",
				"",
				"---------- Check Recording ---------",
				"TwinCAT.Analytics.StorageProvider.Client ",
				"     -Broker 172.17.62.135 ",
				"          -Port 1883 ",
				"          -User tcanalytics ",
				"          -Pwd 123 ",
				"     -ProviderGuid 76141a7f-e580-4281-99d8-1b8a75ca014d ",
				"     -IsRecordingActive",
				"          -alias cmdTest ",
				"          -recorderGuid a8e171d2-712d-bd8e-da15-7eef28b71ad2 ",
				"",
				"---------- Cancel all Recordings ---------",
				"TwinCAT.Analytics.StorageProvider.Client ",
				"     -Broker 172.17.62.135 ",
				"          -Port 1883 ",
				"          -User tcanalytics ",
				"          -Pwd 123 ",
				"     -ProviderGuid 76141a7f-e580-4281-99d8-1b8a75ca014d ",
				"     -CancelAllRec",
				"",
				"---------- Start Historical Stream ---------",
				"TwinCAT.Analytics.StorageProvider.Client ",
				"     -localprovider ",
				"     -GetHistorical ",
				"          -systemID c29ac2d4-76ce-ff44-4d7f-355ffbcca6bf ",
				"          -layout 9a8e171d-712d-bd8e-da15-7eef28b71ad2 ",
				"          -topic TestSignals/TestStream ",
				"          -recordID 1 ",
				"          -startTime 132696863612730000 ",
				"          -endTime 132696864177720000 ",
				"          -maxSamples 5000 ",
				"          -usrSampleTime -1 ",
				"          -resultTopic _TestSignals/TestStream/123 ",
				"          -dataformat Bin ",
				"          -mode Subset -symbols Variables.fSine",
				"------------- Sart DataImport -------------",
				"TwinCAT.Analytics.StorageProvider.Client ",
				"\t  -DataImport",
				"\t\t   -SourcePath C:\\Users\\User\\Documents\\TestAlyFiles\\Test_AlyFiles\\2025_06_10_00_14",
				"\t\t   -StorageType AnalyticsFile",
				"\t\t   -Storage 2e13b59e-dae5-4387-9923-d5e6623c3f18",
				"\t\t   -CopyData true ",
				"\t\t   -Topic AnalyticsStorageProvider/UnknownAnalyticsFile ",
				"\t\t   -Alias Unknown",
				"\t\t   -RecName Record",
				"\t\t   -SystemID 53fae9bf-03fa-48ac-81e7-74f042eec6c2 ",
				"\t\t   -SysIDAlias Unknown AnalyticsFile ",
				"\t\t   -Address TestAddress ",
				"\t\t   -Latitude 1.0",
				"\t\t   -Longitude 5.0",
				"------------ Powershell execution ----------",
				" & '<path\\to\\the\\exe' -Params\t\t(Use double quotes)"
			];
		}

		/// <summary>
		/// Maps the active menu to the task string that redraws it; MenuType.Unknown and any value
		/// outside the three cases fall back to the main menu.
		/// </summary>
		private string MenuSelection(MenuType menuType)
		{
			switch (menuType)
			{
				case MenuType.Unknown:
					return MainMenuTask;
				case MenuType.ServerCfg:
					return MainMenuTaskServer;
				case MenuType.Client:
					return MainMenuTaskClient;
				default:
					return MainMenuTask;
			}
		}

		#endregion

		/// <summary>
		/// Tracks which menu Launch is in; main menu choices 1 and 2 set it, and b resets it to
		/// Unknown.
		/// </summary>
		private enum MenuType
		{
			Unknown,
			ServerCfg,
			Client
		}

	}
}
