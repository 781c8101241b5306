using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TwinCAT.Analytics.StorageProvider.Communication;
using TwinCAT.Analytics.StorageProvider.Communication.Client;
using TwinCAT.Analytics.StorageProvider.Communication.Provider;
using TwinCAT.Analytics.StorageProvider.Helper.Definitions;
using TwinCAT.Analytics.StorageProvider.Info;
using TwinCAT.Analytics.StorageProvider.Payload;
using TwinCAT.Analytics.StorageProvider.Payload.Cmd;
using TwinCAT.Analytics.StorageProvider.Payload.Desc;
using TwinCAT.Analytics.StorageProvider.Settings;
using TwinCAT.Analytics.StorageProvider.UI.Manager.Model;
using TwinCAT.IoT;
using TwinCAT.IoT.Communication;
using TwinCAT.IoT.Definition;
using TwinCAT.IoT.MQTT;
using TwinCAT.Analytics.StorageProvider.ASP_Enum;
using static TwinCAT.Analytics.StorageProvider.Payload.Cmd.TcIoTAlySPRuleEnginePipeline_Cmd;
using static TwinCAT.IoT.TcIoTTraceEventArgs;

namespace TwinCAT.Analytics.StorageProvider.Client
{
	internal class Functions_Client
	{
		TcIoTClientInstanceFactory clientFactory = new TcIoTClientInstanceFactory();


		private ConnectionSettings selectedMqttSetting;
		private List<ConnectionSettings> mqttConnectionList = new List<ConnectionSettings>();

		private TcIoTCommunication_MQTT communication;

		private ITcAlyStorageProviderInstanceProvider alySPProvider;
		private ITcAlyStorageProviderInstanceClient alySPInstanceClient;

		private List<AlySPBroker_Desc> subBrokerList = new List<AlySPBroker_Desc>();
		private List<TcIoTAlySPRuleEnginePipeline_Desc> pipelineList = new List<TcIoTAlySPRuleEnginePipeline_Desc>();

		private List<TcIoTAlySPRecordData_Cmd> recordCmds = new List<TcIoTAlySPRecordData_Cmd>();
		private List<TcIoTAlySPGetHistorical_Cmd> getHistDataCmds = new List<TcIoTAlySPGetHistorical_Cmd>();

		/// <summary>
		/// The identifier of the local client.
		/// </summary>
		public Guid InternalRecorderGuid { get; }

		public string InternalRecorderAlias { get; }

		/// <summary>
		/// Path to the pipeline configurations saved on disk.
		/// </summary>
		private static string LocalRuleEnginePipelinesPath => ASPDefinitions.sLocalRuleEnginePipelineCmdsFolder;

		/// <summary>
		/// Path to the recorder settings file saved on disk.
		/// </summary>
		private static string LocalRecorderSettingsPath => ASPDefinitions.sRecorderSettingsFile;

		/// <summary>
		/// The client guid is the sum of all sub-components. Guid(int a, short b, short c, byte[8] d);
		/// a = "Console ASP Client".GetHashCode().
		/// b = always 0.
		/// c = always 0.
		/// d = BitConverter.GetBytes((double)System.Environment.MachineName.GetHashCode()).
		/// </summary>
		public Functions_Client()
		{
			// 1. Unique identifier for ASP Client
			int nClientStatic = "Console ASP Client".GetHashCode();

			// 2. Identifier for computer
			byte[] clientIDs = BitConverter.GetBytes((double)System.Environment.MachineName.GetHashCode());

			// 3. Combine them for a guid that can be used to identify the different clients.
			InternalRecorderGuid = new Guid(nClientStatic, 0, 0, clientIDs);

			// The alias goes out with every command built here, so the machine name shows up next
			// to the recorder guid on the provider side.
			InternalRecorderAlias = "Console ASP Client (\"" + System.Environment.MachineName + "\")";
		}

		#region Allow Client to work with Test Communication
		/// <summary>
		/// Set once by InjectInstanceClientForTesting and never reset; from then on the connect,
		/// disconnect, local-provider and select-client paths do nothing and report success.
		/// </summary>
		private bool _skipRealConnection = false;
		/// <summary>
		/// Replaces the instance client without subscribing any event handlers, so subBrokerList
		/// and pipelineList stay empty unless the test fills them.
		/// </summary>
		internal void InjectInstanceClientForTesting(ITcAlyStorageProviderInstanceClient instanceClient)
		{
			alySPInstanceClient = instanceClient;
			_skipRealConnection = true;
		}
		#endregion Allow Client to work with Test Communication


		#region Handling functions - comb communication starter
		/// <summary>
		/// Runs one menu action. header is passed by ref so that connect, disconnect and provider
		/// selection can update the console header; the other cases only read it.
		/// </summary>
		public void ExecuteFunction(int functionID, ref string header)
		{
			switch (functionID)
			{
				// use local provider
				case 1:
					{
						// Zero means a local provider was found and wired up; on failure the
						// header is left as it was.
						if (UseLocalProvider() == 0)
						{
							SetHeader(out header);
						}
					}
					break;

				// select mqtt setting connection
				case 2: // Connect
					{
						SelectMqttSetting();
						// The header is cleared before connecting so that a failed connect leaves
						// no stale broker name behind.
						header = "";
						if (Connect() == 0)
						{
							header = selectedMqttSetting.Broker;
							// Only settings that connected successfully are remembered for the
							// next broker selection; AddMqttConnection skips duplicates.
							AddMqttConnection(selectedMqttSetting);

							// Can throw if the connection dropped right after Connect returned;
							// the exception is not caught in this switch.
							CreateInstanceProvider();
						}
					}
					break;

				// Disconnect();
				case 3:
					{
						Disconnect();
						header = "";
					}
					break;

				// select client
				case 10:
					{
						SelectClient();
						SetHeader(out header);
					}
					break;

				// read config from file
				// path to Recorder.json
				case 15:
					{
						string path = Output.InputString("Please insert the path to config file", header, false, "");
						ReadConfig(path);
					}
					break;


				// Start pipeline
				case 21:
					{
						TcIoTAlySPRuleEnginePipeline_Cmd cmd = SelectPipelineDataCommand(header, TcIoTAlySPRuleEnginePipelineCommandType.Start);
						if (cmd != null)
						{
							StartPipeline(cmd);
						}
					}
					break;
				// Stop pipeline
				case 22:
					{
						// Stop is expressed as a Delete pipeline command; StopPipeline sets Delete
						// again anyway.
						TcIoTAlySPRuleEnginePipeline_Cmd cmd = SelectPipelineDataCommand(header, TcIoTAlySPRuleEnginePipelineCommandType.Delete);
						if (cmd != null)
						{
							StopPipeline(cmd);
						}
					}
					break;

				// Restart Rule
				case 23:
					{
						TcIoTAlySPRuleEnginePipeline_Cmd cmd = SelectPipelineDataCommand(header, TcIoTAlySPRuleEnginePipelineCommandType.Restart);
						if (cmd != null)
						{
							RestartRule(cmd);
						}
					}
					break;

				// Start recording
				case 31:
					{
						// The option-0 text is only shown on the stop path; on the start path
						// SelectRecordDataCommand shows its own three-way menu instead.
						TcIoTAlySPRecordData_Cmd cmd = SelectRecordDataCommand(header, "Create new Pipeline", false);
						if (cmd != null)
						{
							StartRecord(cmd);
						}
					}
					break;
				// Stop recording
				case 32:
					{
						TcIoTAlySPRecordData_Cmd cmd = SelectRecordDataCommand(header, "Stop unknown Pipeline", true);
						if (cmd != null)
						{
							StopRecord(cmd);
						}
					}
					break;
				// Get Historical data
				case 33:
					{
						TcIoTAlySPGetHistorical_Cmd cmd = SelectGetHistoricalCommand(header);
						if (cmd != null)
						{
							GetHistoricalData(cmd);
						}
					}
					break;
				// Stop Historical data
				case 34:
					{
						string resultTopic = Output.InputString("Please enter Historical result topic", header, false, "");
						StopHistoricalData(resultTopic);
					}
					break;
				// Set Historical stream parameter
				case 35:
					{
						InsertHistStreamParameter(header, out string resultTopic, out uint maxSampleCnt, out long usrSampleTime, out int maxPackSize, out int sendduration);
						// No validation happens here: blank kilobyte or millisecond answers reach
						// the provider exactly as Output.InputInt returns them.
						TcIoTAlySPSetGetHistoricalState_Cmd cmd = CreateHistoricalStateCommand(resultTopic, maxSampleCnt, usrSampleTime, maxPackSize, sendduration);
						SetHistoricalStreamParameter(cmd);
					}
					break;
				// Is active check
				case 36:
					{
						InsertRecordingActiveParameter(header, out string recAlias, out Guid recorder);
						// The result is only printed; it does not affect the header or later
						// state.
						IsPipelineActive(recAlias, recorder);
					}
					break;


				// Cancel all Records
				case 40:
					{
						bool bAll = Output.InputChoiceYesNo("Do you really want to stop all pipelines?", header);
						if (bAll)
						{
							Cancel_AllRecordData();
						}
					}
					break;
				// Cancel all historical
				case 41:
					{
						bool bAll = Output.InputChoiceYesNo("Do you really want to cancel all historical streams?", header);
						if (bAll)
						{
							Cancel_AllHistoricalData();
						}
					}
					break;
				// Delete unused
				case 50:
					{
						DateTime paramInsertDeleteTime;

						// DateTime.TryParse uses the current culture, so the date order accepted
						// depends on the operator's locale, not only on the format shown in the
						// prompt.
						if (!DateTime.TryParse(Output.InputString("Please enter date (YYYY-MM-DD HH:MM) since when data should be deleted.", header, false, ""), out paramInsertDeleteTime))
						{
							Console.WriteLine("Invalid time format");
							// Returns out of ExecuteFunction rather than breaking, with the same
							// effect: nothing is deleted and the header is unchanged.
							return;
						}
						string topic = Output.InputString("Please enter the topic of the historical stream where data should be deleted. ", header, false, "");
						bool bAll = Output.InputChoiceYesNo("Do you really want to delete recordings?", header);
						if (bAll)
						{
							Delete_AllHistoricalDataOlderThan(paramInsertDeleteTime, topic);
						}
					}
					break;

				default:
					break;
			}
		}
		#endregion Handling functions


		#region Connect/Disconnect MQTT Broker, select Analytics StorageProvider, get list of Pipelines
		/// <summary>
		/// Uses the configuration of the local computer
		/// * Recorder.json from TcAnalyticsStorageProvider at '%ProgramData%\Privalix\TF6420'
		/// * RecorderSettings.json from TwinCAT Analytics Console '%ProgramData%\Privalix\TF6421'
		/// to load the provider instance, the broker and the recordings
		/// </summary>
		internal int UseLocalProvider()
		{
			// Allow unit-testing to avoid disk/IOT side-effects.
			if (_skipRealConnection)
			{
				return 0;
			}

			// Any exception, for example an unreadable settings file, is printed and turned into
			// the failure code 1; it does not reach the menu loop.
			try
			{
				// clear old ables
				if (alySPInstanceClient != null)
				{
					// Handlers are detached before the lists are cleared so that a notification
					// arriving in between cannot repopulate lists that are about to be reset.
					alySPInstanceClient.BrokerAdded -= AlySPInstanceClient_BrokerAdded;
					alySPInstanceClient.DeleteBrokerNotification();
					subBrokerList.Clear();
					alySPInstanceClient.DeleteRecordDataServiceDescNotification();
					alySPInstanceClient.DeleteRecordingTemplateNotification();
					alySPInstanceClient.RuleEnginePipeline_Receive -= AlySPInstanceClient_RuleEnginePipeline_Receive;
					alySPInstanceClient.RuleEnginePipelineChanged -= AlySPInstanceClient_RuleEnginePipeline_Changed;
					alySPInstanceClient.DeleteRuleEnginePipelinesNotification();
					// The old instance client is unsubscribed but not disposed here, unlike in
					// Disconnect.
					pipelineList.Clear();
				}

				ASPConfigSettings_V2 settings = new ASPConfigSettings_V2();
				if (settings.Read())
				{
					// Only the broker guid from the local settings is used; the numeric and string
					// arguments are passed as zero and empty.
					ASPMqttConnectionSettings mqttSettings = new ASPMqttConnectionSettings(settings.MQTTBrokerGuid.ToString(), 0, 0, 0, "");
					// Only a master broker setting is used; otherwise 1 is returned without
					// creating any client.
					if (mqttSettings.IsMaster)
					{
						TcIoTCommunication_MQTT mqttCommunication = new TcIoTCommunication_MQTT(mqttSettings);
						SetConnectionSetting(mqttCommunication.Settings);

						// This path builds its own MQTT communication and never sets the
						// communication field, so Disconnect does not close this connection, and
						// Connect does not replace it.
						alySPInstanceClient = TcAlyStorageProviderInstanceProvider.GetProviderInstanceClient(
							clientFactory,
							mqttCommunication,
							settings.ProviderSettings.ProviderMainTopic,
							settings.ProviderSettings.ProviderGuid,
							IotClientFlags.ReserveWriteAccessTokens);

						if (alySPInstanceClient != null)
						{
							alySPInstanceClient.BrokerAdded += AlySPInstanceClient_BrokerAdded;
							alySPInstanceClient.AddBrokerNotification();

							alySPInstanceClient.AddRecordDataServiceDescNotification();
							alySPInstanceClient.AddRecordingTemplateNotification();

							alySPInstanceClient.RuleEnginePipeline_Receive += AlySPInstanceClient_RuleEnginePipeline_Receive;
							alySPInstanceClient.RuleEnginePipelineChanged += AlySPInstanceClient_RuleEnginePipeline_Changed;
							alySPInstanceClient.AddRuleEnginePipelinesNotification();

							return 0;
						}
					}
				}
			}
			catch (Exception ex)
			{
				Output.ExceptionToConsole(ex);
			}
			// Reached when settings can't be read, the broker isn't master, no client comes back,
			// or an exception occurred.
			return 1;
		}

		/// <summary>
		/// Connect the client to a Mqtt Broker.
		/// </summary>
		internal int Connect()
		{
			// Allow unit-testing to avoid disk/IOT side-effects.
			if (_skipRealConnection)
			{
				return 0;
			}

			// clear connections
			if (communication != null)
			{
				// A previous connection, with its provider and instance client, is fully torn down
				// before the new one replaces it.
				Disconnect();
			}

			// Establish new connection.
			communication = new TcIoTCommunication_MQTT(selectedMqttSetting);
			// Retained messages this client publishes are left on the broker when it disconnects.
			communication.RetainsLeaveBehind = true;
			communication.Trace += Communication_Trace;

			int nRes = communication.Connect();
			// A zero result is only reported as connected if the communication also says it is;
			// the raw result is returned either way.
			if (nRes == 0 && communication.Connected)
			{
				Output.InfoToConsole("Connected to: " + selectedMqttSetting.ToString());
			}
			return nRes;
		}

		/// <summary>
		/// Create the provider instance.
		/// </summary>
		internal void CreateInstanceProvider()
		{
			// Allow unit-testing to avoid disk/IOT side-effects.
			if (_skipRealConnection)
			{
				return;
			}


			// Throws instead of returning a code, so callers must be prepared for an exception
			// when the broker went away.
			if (communication.Connected)
			{
				alySPProvider = new TcAlyStorageProviderInstanceProvider(clientFactory);
				// The empty string is passed through as given to Init.
				alySPProvider.Init(communication, "");
			}
			else
			{
				throw new Exception("No open connection to Broker.");
			}
		}

		/// <summary>
		/// Select client for calls.
		/// If we have a connection we will wait a short time (3s) for incoming instanceinfos.
		///  * If only one is found we will select it.
		///  * If more are found the user will select between them.
		/// </summary>
		internal void SelectClient()
		{
			// Guid.Empty means "ask the user" rather than "find this provider".
			SelectClient(Guid.Empty);
		}

		/// <summary>
		/// Select client for calls.
		/// If we have a connection we will wait a short time (3s) for incoming instanceinfos.
		///  * If only one is found we will select it.
		///  * If more are found the user will select between them.
		/// </summary>
		internal void SelectClient(Guid providerGuid)
		{
			// Allow unit-testing to avoid disk/IOT side-effects.
			if (_skipRealConnection)
			{
				return;
			}

			// The constructor comment mentions a 3 s wait, but the interactive branch does not
			// wait at all; it lists whatever clients have been discovered so far.
			if (alySPProvider != null && alySPProvider.Communication.Connected)
			{
				int nRuns = 1;
				if (alySPProvider.StorageProviderClients != null)
				{
					// clear old ables
					if (alySPInstanceClient != null)
					{
						// The same unsubscribe sequence as in UseLocalProvider; keep the two in
						// step with the subscribe block below so no handler is registered twice.
						alySPInstanceClient.BrokerAdded -= AlySPInstanceClient_BrokerAdded;
						alySPInstanceClient.DeleteBrokerNotification();
						subBrokerList.Clear();
						alySPInstanceClient.DeleteRecordDataServiceDescNotification();
						alySPInstanceClient.DeleteRecordingTemplateNotification();
						alySPInstanceClient.RuleEnginePipeline_Receive -= AlySPInstanceClient_RuleEnginePipeline_Receive;
						alySPInstanceClient.RuleEnginePipelineChanged -= AlySPInstanceClient_RuleEnginePipeline_Changed;
						alySPInstanceClient.DeleteRuleEnginePipelinesNotification();
						pipelineList.Clear();
					}

					if (providerGuid == Guid.Empty)
					{
						if (alySPProvider.StorageProviderClients.Count > 0)
						{
							Output.InfoToConsole("Analytics StorageProvider: ");
							foreach (ITcAlyStorageProviderInstanceClient instanceClient in alySPProvider.StorageProviderClients)
							{
								Output.InfoToConsole($"  ({nRuns}) - {instanceClient.Info.ToString()}");
								nRuns++;
							}
							// check input
							int id = Output.InputChoiceInt("Please choose id from client", "", "");
							// The chosen client replaces the old one without Dispose; the old one
							// was only unsubscribed above.
							alySPInstanceClient = alySPProvider.StorageProviderClients[id - 1];
						}
						else
						{
							// The old instance client was already unsubscribed but is kept in the
							// field, so later commands still go to it with no notifications
							// active.
							Output.InfoToConsole("Analytics StorageProvider: No Provider found.");
						}
					}
					else // find special provider (wait max 10s for ProviderInstance)
					{
						int nTries = 0;
						do
						{
							// Polls every 500 ms for 20 tries, i.e. about 10 s, because provider
							// instances are only found after their info messages arrive.
							Thread.Sleep(500);
							alySPInstanceClient = alySPProvider.StorageProviderClients.Find(c => c.Info.ProviderGuid == providerGuid);
							nTries++;
						} while ((alySPInstanceClient == null) && (nTries < 20));

						if (alySPInstanceClient != null)
						{
							Output.InfoToConsole("Selected Analytics StorageProvider: " + alySPInstanceClient.Info.ToString());
						}
						else
						{
							// After a failed search the field is null, so the previous selection
							// is lost even though the exception is thrown.
							throw new Exception("Analytics StorageProvider not found.");
						}
					}
					if (alySPInstanceClient != null)
					{
						// register new events
						alySPInstanceClient.BrokerAdded += AlySPInstanceClient_BrokerAdded;
						alySPInstanceClient.AddBrokerNotification();

						alySPInstanceClient.AddRecordDataServiceDescNotification();
						alySPInstanceClient.AddRecordingTemplateNotification();

						alySPInstanceClient.RuleEnginePipeline_Receive += AlySPInstanceClient_RuleEnginePipeline_Receive;
						alySPInstanceClient.RuleEnginePipelineChanged += AlySPInstanceClient_RuleEnginePipeline_Changed;
						alySPInstanceClient.AddRuleEnginePipelinesNotification();
					}
				}
				else
				{
					Output.InfoToConsole("No Analytics StorageProvider available");
				}

			}
			else
			{
				throw new Exception("Not connected. Please connect to Broker first.");
			}
		}

		/// <summary>
		/// Disconnect from Mqtt Broker.
		/// </summary>
		internal void Disconnect()
		{
			// Allow unit-testing to avoid disk/IOT side-effects.
			if (_skipRealConnection)
			{
				return;
			}

			// clear old ables
			if (alySPInstanceClient != null)
			{
				// Unlike the other clear-out blocks, the record data service notification is not
				// removed here; the client is disposed right after.
				alySPInstanceClient.BrokerAdded -= AlySPInstanceClient_BrokerAdded;
				alySPInstanceClient.DeleteBrokerNotification();
				alySPInstanceClient.RuleEnginePipeline_Receive -= AlySPInstanceClient_RuleEnginePipeline_Receive;
				alySPInstanceClient.RuleEnginePipelineChanged -= AlySPInstanceClient_RuleEnginePipeline_Changed;
				alySPInstanceClient.DeleteRuleEnginePipelinesNotification();
				alySPInstanceClient.DeleteRecordingTemplateNotification();

				alySPInstanceClient.Dispose();
				alySPInstanceClient = null;
			}
			subBrokerList.Clear();
			pipelineList.Clear();


			if (alySPProvider != null)
			{
				// The provider's communication is only disconnected and disposed while still
				// connected; a dropped connection is just left to the provider's own Dispose.
				if (alySPProvider.Communication.Connected)
				{
					alySPProvider.Communication.Disconnect();
					alySPProvider.Communication.Dispose();
				}
				alySPProvider.Dispose();
				alySPProvider = null;
			}

			// Runs after the provider teardown; the provider was created on this same
			// communication, so it may already be closed at this point.
			if (communication != null)
			{
				Output.InfoToConsole("Disconnect: " + communication.Settings.ToString());
				communication.Trace -= Communication_Trace;
				communication.Disconnect();
				communication.Dispose();
				communication = null;
			}
		}
		#endregion Connect/Disconnect MQTT Broker, select Analytics StorageProvider, get list of Pipelines

		#region Read Config and Start/Stop Pipeline & RuleEngine & GetHistorical
		/// <summary>
		/// Read the configuration from the Provider app and store it in the class variables.
		/// </summary>
		/// <param name="path"> full path to Recorder.json [ex: '%ProgramData%\Privalix\TF6304\Recorder.json' ] </param>
		internal void ReadConfig(string path)
		{
			// check if file exists
			if (File.Exists(path))
			{
				// The commands are appended to the existing lists; reading the same file twice
				// lists every recording twice, because only broker settings are de-duplicated.
				RecorderSettings settings = new RecorderSettings();
				settings.ReadFromFile(path);

				// add recording commands
				foreach (LocalRecordingCmd recCmd in settings.RecordingCmdList)
				{
					recordCmds.Add(recCmd.Cmd);
				}
				// add broker settings
				foreach (ConnectionSettings mqttCon in settings.BrokerList)
				{
					AddMqttConnection(mqttCon);
				}

				// set default broker settings to first from list.
				SetConnectionSetting(mqttConnectionList.FirstOrDefault());


				Output.InfoToConsole("Configfile settings:");
				Output.InfoToConsole("  Broker:");
				foreach (ConnectionSettings mqttCon in settings.BrokerList)
				{
					Output.InfoToConsole("    - " + mqttCon.ToString());
				}
				Output.InfoToConsole("  Recordings:");
				foreach (TcIoTAlySPRecordData_Cmd recCmd in recordCmds)
				{
					Output.InfoToConsole("    - " + recCmd.Alias);
				}
			}
			else
			{
				throw new Exception("Config file does not exist.");
			}
		}

		/// <summary>
		/// Send a start RuleEngine pipeline command to provider.
		/// </summary>
		/// <param name="cmd"> command object </param>
		internal int StartPipeline(TcIoTAlySPRuleEnginePipeline_Cmd cmd)
		{
			int nRes = 0;

			try
			{
				CheckInstanceClient();

				// A Create command, such as one picked from a local config file, is sent
				// unchanged; any other type is resolved to Start or Create below.
				if (cmd.CommandType != TcIoTAlySPRuleEnginePipelineCommandType.CreateStart)
				{
					// check RuleEnginePipeline
					if (!pipelineList.Any(p => p.Pipeline == cmd.RuleEnginePipeline))
					{
						TcIoTAlySPRuleEnginePipeline_Cmd recData = TryReadLocalPipelineConfig(cmd.RuleEnginePipeline);
						if (recData != null)
						{
							cmd.Payload = recData.Payload;
							// An alias the caller gave wins over the alias stored in the file.
							if (string.IsNullOrEmpty(cmd.RuleEnginePipelineAlias))
							{
								cmd.RuleEnginePipelineAlias = recData.RuleEnginePipelineAlias;
							}
							cmd.CommandType = TcIoTAlySPRuleEnginePipelineCommandType.CreateStart;
						}
						else
						{
							cmd.CommandType = TcIoTAlySPRuleEnginePipelineCommandType.Start;
						}
					}
					else
					{
						cmd.CommandType = TcIoTAlySPRuleEnginePipelineCommandType.Start;
					}
				}

				// send command
				nRes = alySPInstanceClient.SendRuleEnginePipelineCmd(cmd);
			}
			catch
			{
				// Every failure, including a missing or disconnected provider, collapses to -1
				// without a message, and the "send to Provider" line is skipped.
				return -1;
			}

			Output.InfoToConsole("RuleEngine pipeline command send to Provider.");

			return nRes;
		}

		/// <summary>
		/// Send a stop RuleEngine Pipeline command to provider
		/// </summary>
		/// <param name="cmd"> command object </param>
		internal int StopPipeline(TcIoTAlySPRuleEnginePipeline_Cmd cmd)
		{
			int nRes = 0;

			try
			{
				CheckInstanceClient();

				// insert command type
				cmd.CommandType = TcIoTAlySPRuleEnginePipelineCommandType.Delete;

				// send command
				nRes = alySPInstanceClient.SendRuleEnginePipelineCmd(cmd);
			}
			catch
			{
				return -1;
			}

			Output.InfoToConsole("RuleEngine pipeline command send to Provider.");

			return nRes;
		}


		/// <summary>
		/// Send a restart RuleEngine Rule command to provider
		/// </summary>
		/// <param name="cmd"> command object containing paylodd with rule ID</param>
		internal int RestartRule(TcIoTAlySPRuleEnginePipeline_Cmd cmd)
		{
			int nRes = 0;

			try
			{
				CheckInstanceClient();

				// insert command type
				cmd.CommandType = TcIoTAlySPRuleEnginePipelineCommandType.Restart;

				// send command
				nRes = alySPInstanceClient.SendRuleEnginePipelineCmd(cmd);
			}
			catch
			{
				return -1;
			}

			Output.InfoToConsole("RuleEngine pipeline command send to Provider.");

			return nRes;
		}


		/// <summary>
		/// Send a record start command.
		/// </summary>
		/// <param name="cmd"> recorder command in datasource (remote recorduing only - no local) </param>
		internal int StartRecord(TcIoTAlySPRecordData_Cmd cmd)
		{
			int nRes = 0;

			try
			{
				CheckInstanceClient();

				// insert recording type
				cmd.Recording = RecordMode.Start;

				// send command
				nRes = alySPInstanceClient.SendRecordDataCmd(cmd);
			}
			catch
			{
				return -1;
			}

			// Past this point the send succeeded, and nRes is returned whatever the polling finds.
			Output.InfoToConsole("Pipeline command \"" + cmd.Alias + "\" send to Provider.");
			// wait for state
			int nRun = 0;
			bool bIsStarted;
			// Polls once per second; the first check is after 1 s and the last is the 11th (nRun 1
			// to 11), so it gives up after about 11 s.
			do
			{
				nRun++;
				Task.Delay(1000).Wait();
				// Matches by alias only, ignoring the recorder guid, so a recording with the same
				// alias started by another client counts as running.
				bIsStarted = alySPInstanceClient.RecordingList?.Recordings != null && CheckRecording(cmd.Alias);
			} while (!bIsStarted && nRun <= 10);

			if (bIsStarted)
			{
				Output.InfoToConsole("Pipeline \"" + cmd.Alias + "\" is running.");
			}
			else
			{
				Output.InfoToConsole("Pipeline \"" + cmd.Alias + "\" is not running.");
			}
			return nRes;
		}

		/// <summary>
		/// Send a stop record command
		/// </summary>
		/// <param name="cmd"> recorder command - must have same alias as running record </param>
		internal int StopRecord(TcIoTAlySPRecordData_Cmd cmd)
		{
			int nRes = 0;

			try
			{
				CheckInstanceClient();

				// insert recording type
				cmd.Recording = RecordMode.Stop;

				// send command
				nRes = alySPInstanceClient.SendRecordDataCmd(cmd);
			}
			catch
			{
				return -1;
			}
			Output.InfoToConsole("Stop Pipeline command \"" + cmd.Alias + "\" send to Provider.");
			// wait for state
			int nRun = 0;
			bool bIsStarted;
			// Same 11-attempt, one-second poll as in StartRecord, but waits for the alias to
			// disappear from the recording list.
			do
			{
				nRun++;
				Task.Delay(1000).Wait();
				bIsStarted = alySPInstanceClient.RecordingList?.Recordings != null && CheckRecording(cmd.Alias);
			} while (bIsStarted && nRun <= 10);

			if (!bIsStarted)
			{
				Output.InfoToConsole("Pipeline \"" + cmd.Alias + "\" is stopped.");
			}
			else
			{
				Output.InfoToConsole("Pipeline \"" + cmd.Alias + "\" is not stopped.");
			}

			return nRes;
		}


		/// <summary>
		/// Send a request to start a GetHistorical command to provider instance.
		/// </summary>
		/// <param name="cmd"> GetHistorical command </param>
		internal int GetHistoricalData(TcIoTAlySPGetHistorical_Cmd cmd)
		{
			int nRes = 0;

			try
			{
				CheckInstanceClient();

				// send command
				nRes = alySPInstanceClient.SendGetHistoricalDataCmd(cmd);
			}
			catch
			{
				return -1;
			}
			Output.InfoToConsole("GetHistoricalStream command for \"" + cmd.ResultTopic + "\" send to Provider.");
			return nRes;
		}

		/// <summary>
		/// Send a request to cancel a GetHistorical command to the provider instance.
		/// </summary>
		/// <param name="resultTopic"> result topic that should be canceled </param>
		internal int StopHistoricalData(string resultTopic)
		{
			int nRes = 0;

			try
			{
				CheckInstanceClient();

				// send cancelcmd
				nRes = alySPInstanceClient.SendCancelCmd(CancelType.HistoricalData, resultTopic);
			}
			catch
			{
				return -1;
			}
			Output.InfoToConsole("Cancel Historical Stream command for \"" + resultTopic + "\" send to Provider.");
			return nRes;
		}

		/// <summary>
		/// Send a request to change the parameter for a GetHistorical command to the provider instance.
		/// </summary>
		/// <param name="cmd"> command object containing the parameters </param>
		internal int SetHistoricalStreamParameter(TcIoTAlySPSetGetHistoricalState_Cmd cmd)
		{
			int nRes = 0;

			try
			{
				CheckInstanceClient();
				// send SetHistoricalState cmd
				nRes = alySPInstanceClient.SendSetGetHistoricalDataStateCmd(cmd);
			}
			catch
			{
				return -1;
			}
			Output.InfoToConsole("Parameter of Historical Stream \"" + cmd.ResultTopic + "\" changed.");
			return nRes;
		}

		/// <summary>
		/// Is Pipeline active
		/// </summary>
		/// <param name="recordingAlias"> alias of Pipeline </param>
		internal bool IsPipelineActive(string recordingAlias, Guid recorder = new Guid())
		{
			CheckInstanceClient();
			bool bIsRunning = false;
			// Both the list and its Recordings are checked here because CheckRecording
			// dereferences them without checks of its own.
			if (alySPInstanceClient.RecordingList != null && alySPInstanceClient.RecordingList.Recordings != null)
			{
				bIsRunning = CheckRecording(recordingAlias, recorder);
				if (bIsRunning)
				{
					Output.InfoToConsole("Pipeline \"" + recordingAlias + "\" is running.");
				}
				else
				{
					Output.InfoToConsole("Pipeline \"" + recordingAlias + "\" is not running.");
				}
			}
			else
			{
				Output.ErrorToConsole("PipelineList can't be read.");
			}
			return bIsRunning;
		}

		/// <summary>
		/// Stop all active recordings.
		/// </summary>
		internal int Cancel_AllRecordData()
		{
			int nRes = 0;
			try
			{
				CheckInstanceClient();

				// send cancelcmd
				nRes = alySPInstanceClient.SendCancelCmd(CancelType.AllRecordData);
			}
			catch
			{
				return -1;
			}
			Output.InfoToConsole("All Pipelines canceled");
			return nRes;
		}

		/// <summary>
		/// Stop all historical streams.
		/// </summary>
		internal int Cancel_AllHistoricalData()
		{
			int nRes = 0;
			try
			{
				CheckInstanceClient();

				// send cancelcmd
				nRes = alySPInstanceClient.SendCancelCmd(CancelType.AllHistoricalData);
			}
			catch
			{
				return -1;
			}
			Output.InfoToConsole("All Historical Streams canceled.");
			return nRes;
		}

		/// <summary>
		/// Delete all historical data older than a specificed time.
		/// </summary>
		internal int Delete_AllHistoricalDataOlderThan(DateTime time, string historicalStreamTopicToCheck)
		{
			CheckInstanceClient();

			int nRes = 0;
			// HistoricalStreams is read twice at most: once now and once after the wait below, and
			// nothing between those reads updates the local variable.
			var streams = alySPInstanceClient.HistoricalStreams;  // returns copy of data

			// Hack to allow HistoricalStreams to sync
			if (streams == null || streams.Count == 0)
			{
				// An empty or null stream list right after selecting a provider may only mean the
				// descriptions have not arrived yet, so this waits 15 s once and reads again; if
				// the list is still empty the loop is skipped and 0 is returned, as if nothing
				// needed deleting.
				Thread.Sleep(15000);
				streams = alySPInstanceClient.HistoricalStreams;  // returns copy of data
			}

			if (streams != null)
			{
				foreach (IHistoricalBinaryStreamClient stream in streams)
				{
					if (stream.HasDescription)
					{
						if (stream.Description != null)
						{
							if (stream.Description.Records != null)
							{
								Guid layoutID = stream.Description.Layout;
								string streamTopic = stream.Description.StreamTopic;
								string topic = stream.Topic;
								string streamSystemID = stream.Description.StreamSystemID;
								// An empty or null topic filter matches every stream, so leaving
								// the topic prompt blank deletes matching records across all
								// historical streams.
								if (string.IsNullOrEmpty(historicalStreamTopicToCheck) || historicalStreamTopicToCheck == topic)
								{
									Output.InfoToConsole("Checking '" + topic + "'");
									foreach (RecordTimestamps record in stream.Description.Records)
									{
										// MinValue marks "time unknown"; the check below skips
										// such records, so a record whose timestamp can't be
										// converted is never deleted.
										DateTime createdTime = DateTime.MinValue;
										try
										{
											// EndTimestamp is read as a Windows file time (100 ns
											// ticks since 1601 UTC) and converted to local time,
											// so it is compared against the local time the user
											// typed in. Negative or out-of-range values throw and
											// land in the catch.
											createdTime = DateTime.FromFileTime(record.EndTimestamp);
										}
										catch (Exception)
										{
											Output.InfoToConsole($"Could not parse time of record '{record.RecordID}'");
										}
										// The check is strict: a record whose end time equals the
										// given time is kept. Only records that finished before
										// the cut-off are deleted.
										if ((createdTime > DateTime.MinValue) && ((createdTime.Ticks < time.Ticks)))
										{
											// try delete
											int n = DeleteRecord(layoutID, streamTopic, streamSystemID, record.RecordID);

											// Only the last non-zero result is kept, so a later
											// failure overwrites an earlier one's code, and later
											// successes do not reset it.
											if (n != 0)
											{
												nRes = n;
											}
										}
									}
								}
							}
						}
					}
				}
			}

			return nRes;
		}

		/// <summary>
		/// Deletes one record by id through the selected instance client, with no connection check
		/// of its own; callers must have run CheckInstanceClient first, because a null instance
		/// client throws a NullReferenceException here instead of the "No connected Provider
		/// selected." message.
		/// </summary>
		public int DeleteRecord(Guid layout, string streamTopic, string streamSystemID, long id)
		{
			Output.InfoToConsole($"Deleting record '{id}'");
			// try delete
			return alySPInstanceClient.SendDeleteStorageCmd(
					DeleteCmdType.Record,
					layout,
					new List<long>() { id },
					streamTopic,
					streamSystemID);
		}
		#endregion Read Config and Start/Stop Pipeline & RuleEngine & GetHistorical

		#region Create Cmd Objects
		/// <summary>
		/// Get command from configured record list
		/// </summary>
		/// <param name="id"> id in configured list [started with 1] </param>
		/// <returns> command object of configured cmd </returns>
		internal TcIoTAlySPRecordData_Cmd GetConfigRecordDataCmd(int id)
		{
			// id is 1-based like the console menus; 0 or a value beyond the count throws.
			return recordCmds[id - 1];
		}
		/// <summary>
		/// Get command from configured record list
		/// </summary>
		/// <param name="alias"> alias of configured recording </param>
		/// <returns> command object of configured cmd </returns>
		internal TcIoTAlySPRecordData_Cmd GetConfigRecordDataCmd(string alias)
		{
			// Alias lookup ignores case, matching CheckRecording; returns null when nothing
			// matches.
			return recordCmds.Find(r => string.Compare(r.Alias, alias, true) == 0);
		}

		/// <summary>
		/// Create Pipeline command. Pipeline = RuleEngine + Record
		/// </summary>
		/// <param name="pipeline"> pipeline guid</param>
		/// <param name="alias"> alias of pipeline </param>
		/// <returns> command object configured with parameters</returns>
		internal TcIoTAlySPRuleEnginePipeline_Cmd CreatePipelineCommand(Guid pipeline, string alias = "")
		{
			return new TcIoTAlySPRuleEnginePipeline_Cmd()
			{
				Recorder = InternalRecorderGuid,
				RecorderAlias = InternalRecorderAlias,
				CommandType = TcIoTAlySPRuleEnginePipelineCommandType.Start,
				RuleEnginePipeline = pipeline,
				RuleEnginePipelineAlias = alias,
			};
		}

		/// <summary>
		/// Create Command
		/// </summary>
		/// <param name="alias"> Pipeline alias</param>
		/// <param name="recordName"> Record name</param>
		/// <param name="topic"> topic or null</param>
		/// <param name="duration"> duration in minutes </param>
		/// <param name="ringBuff"> ringbuffer type [None|TimeBased|DataBased] or null</param>
		/// <param name="ringBuffPara"> ringbuffer parameter [0|minutes|MB] or null</param>
		/// <param name="dataFormat"> Bin or Json </param>
		/// <param name="recMode"> Recording mode [All|Subset]</param>
		/// <param name="symbols"> comma separated list of symbols [PLC1.MAIN.VAR,PLC1.MAIN.TEST]</param>
		/// <returns> command object configured with parameters</returns>
		internal TcIoTAlySPRecordData_Cmd CreateRecordCommand(string alias, string recordName, string topic, int duration, string ringBuff, int ringBuffPara, string dataFormat, string recMode, string symbols, Guid storageGuid, Guid brokerGuid)
		{
			TcIoTAlySPRecordData_Cmd cmd = new TcIoTAlySPRecordData_Cmd();

			cmd.Recorder = InternalRecorderGuid;
			cmd.RecorderAlias = InternalRecorderAlias;
			cmd.Recording = RecordMode.Start;
			cmd.Alias = alias;
			cmd.RecordName = recordName;
			cmd.Topic = topic;
			cmd.Duration = duration;

			if (!string.IsNullOrEmpty(ringBuff))
			{
				CleanupMode clean = CleanupMode.None;
				// Enum.TryParse is case-sensitive and leaves the default value of the enum in
				// place on failure, so a misspelled value does not stay CleanupMode.None but
				// becomes the enum's zero value.
				Enum.TryParse(ringBuff, out clean);
				cmd.RingBuffer = clean;
				cmd.RingBufferParameter = ringBuffPara;
			}

			RawDataFormat dataMode = RawDataFormat.Bin;
			// On a failed parse the output variable is set to default(RawDataFormat), which is
			// the Bin assigned above.
			Enum.TryParse(dataFormat, out dataMode);
			cmd.DataFormat = dataMode;

			SymbolMode sMode = SymbolMode.All;
			Enum.TryParse(recMode, out sMode);
			cmd.Mode = sMode;

			if (symbols != null)
			{
				// Items are not trimmed, so "A, B" yields the symbol " B" with a leading space; an
				// empty string still yields one empty symbol, because Split never returns an empty
				// array.
				string[] sList = symbols.Split(',');
				if (sList.Length > 0)
				{
					cmd.Symbols = new List<HistoricalSymbol>();
					foreach (string sSym in sList)
					{
						cmd.Symbols.Add(new HistoricalSymbol(sSym, "", 0, 0));
					}
				}
			}

			// no symbol layout
			cmd.SymbolLayout = Guid.Empty;

			// has to be put in from list
			cmd.Storage = storageGuid;

			// has to be put in from list
			cmd.SubBroker = brokerGuid;

			return cmd;
		}

		/// <summary>
		/// Create GetHistorical Command
		/// </summary>
		/// <param name="systemID"> System id of TF6000 instance: optional [empty allowed]</param>
		/// <param name="topic"> topic</param>
		/// <param name="layout"> Symbol layout (guid)</param>
		/// <param name="recID"> record id </param>
		/// <param name="startTime"> start time </param>
		/// <param name="endTime"> end time</param>
		/// <param name="maxSampleCnt"> maximum sample count </param>
		/// <param name="usrSampleTime"> sample time </param>
		/// <param name="outputFormat"> Bin or Json</param>
		/// <param name="resultTopic"> result topic</param>
		/// <param name="symMode"> Recording mode [All|Subset]</param>
		/// <param name="symbols"> comma separated list of symbols [PLC1.MAIN.VAR,PLC1.MAIN.TEST]</param>
		/// <returns> command object configured with parameters </returns>
		internal TcIoTAlySPGetHistorical_Cmd CreateGetHistoricalCommand(string systemID, string topic, string layout,
			long recID, long startTime, long endTime,
			uint maxSampleCnt, long usrSampleTime,
			string outputFormat, string resultTopic,
			string symMode, string symbols)
		{
			TcIoTAlySPGetHistorical_Cmd cmd = new TcIoTAlySPGetHistorical_Cmd();

			cmd.SystemID = systemID;
			cmd.Topic = topic;
			// Throws FormatException when the layout text is not a guid, including for an empty
			// answer; the exception is not caught on the way up to the menu.
			cmd.Layout = new Guid(layout);
			cmd.RecordID = recID;
			cmd.StartTimestamp = startTime;
			cmd.EndTimestamp = endTime;
			cmd.MaxSampleCount = maxSampleCnt;
			cmd.UserSampleTime = usrSampleTime;
			RawDataFormat outputMode = RawDataFormat.Bin;
			Enum.TryParse(outputFormat, out outputMode);
			cmd.OutputFormat = outputMode;
			cmd.ResultTopic = resultTopic;
			SymbolMode sMode = SymbolMode.All;
			Enum.TryParse(symMode, out sMode);
			cmd.Mode = sMode;
			// Unlike CreateRecordCommand, an empty string is skipped here, so no symbol list is
			// created.
			if (!string.IsNullOrEmpty(symbols))
			{
				string[] sList = symbols.Split(',');
				if (sList.Length > 0)
				{
					cmd.Symbols = new List<HistoricalSymbol>();
					foreach (string sSym in sList)
					{
						cmd.Symbols.Add(new HistoricalSymbol(sSym, "", 0, 0));
					}
				}
			}

			return cmd;
		}

		/// <summary>
		/// Create Historical State Command
		/// </summary>
		/// <param name="resultTopic"> result topic </param>
        /// <param name="maxSampleCnt"> maximum sample count </param>
        /// <param name="usrSampleTime"> sample time </param>
        /// <param name="maxPackSize">max package size in bytes</param>
        /// <param name="sendduration">send duration in ms</param>
        /// <returns> command object configured with parameters</returns>
        internal TcIoTAlySPSetGetHistoricalState_Cmd CreateHistoricalStateCommand(string resultTopic, uint maxSampleCnt, long usrSampleTime, int maxPackSize, int sendduration)
		{
			// create cmd
			return new TcIoTAlySPSetGetHistoricalState_Cmd()
			{
				MaxSampleCount = maxSampleCnt,
				UserSampleTime = usrSampleTime,
				MaxPackageSize_kb = maxPackSize,
				SendDuration_ms = sendduration,
				ResultTopic = resultTopic,
				State = TcIoTAlySPSetGetHistoricalState.Update
			};
		}
		#endregion Create Cmd Objects


		#region Create MQTT Connection Setting
		/// <summary>
		/// Create MQTT ConnectionSetting Object.
		/// 
		/// Sample: for public server http://www.mqtt-dashboard.com/index.html
		/// e.Broker = "broker.mqtt-dashboard.com";
		/// e.BrokerPort = 1883;
		/// e.TcpBufferSize = 2147483647;
		/// Sample: for local broker
		/// e.Broker = "127.0.0.1";
		/// e.BrokerPort = 1883;
		/// e.TcpBufferSize = 2147483647
		/// </summary>
		/// <param name="broker"> ip or url of broker</param>
		/// <param name="port"> port of broker - default 1883 </param>
		/// <param name="user"> user (optional) can be null</param>
		/// <param name="pwd"> password (optional) can be null</param>
		/// <param name="ca"> ca cert (semi-optional if cert/key are used) can be null</param>
		/// <param name="cert"> cert (semi-optional if cert/key are used) can be null</param>
		/// <param name="key"> key (semi-optional if cert/key are used) can be null</param>
		/// <param name="key_pwd"> pwd for cert/key (optional if cert/key are used) can be null</param>
		internal ConnectionSettings CreateConnectionSetting(string broker, int port, string user, string pwd, string ca, string cert, string key, string key_pwd)
		{
			// The buffer size is always the standard one, whatever the caller passes; the samples
			// in the summary show other values.
			return new ConnectionSettings
			{
				Broker = broker,
				BrokerPort = port,
				UserID = user,
				Password = pwd,
				TcpBufferSize = ASPMqttConnectionSettings.nStandard_ASP_TcpBufferSize,
				CA_Certificate = ca,
				Cert_Certificate = cert,
				Key_Certificate = key,
				Key_Pwd = key_pwd
			};
		}

		/// <summary>
		/// Select the default MQTT connection setting.
		/// </summary>
		internal void SetConnectionSetting(ConnectionSettings connSetting)
		{
			selectedMqttSetting = connSetting;
		}

		/// <summary>
		/// Select MQTT setting. Show old selection and if the user wants to use it if it exists.
		/// The user can also choose a new connection setting
		/// </summary>
		private void SelectMqttSetting()
		{
			bool bInsert = true;
			if (selectedMqttSetting != null)
			{
				Output.InfoToConsole("Current broker settings: " + selectedMqttSetting.ToString());
				// ask for use
				bInsert = !Output.InputChoiceYesNo("Use this settings to connect?", "");
			}

			if (bInsert)
			{
				// ask for currently configured
				int id = -1;
				if (mqttConnectionList.Count > 0)
				{
					Output.InfoToConsole("Broker:");
					Output.InfoToConsole("  (0) - [Create new broker setting]");
					for (int i = 0; i < mqttConnectionList.Count; i++)
					{
						Output.InfoToConsole($"  ({i + 1}) - " + mqttConnectionList[i].ToString());
					}
					// check input
					id = Output.InputChoiceInt("Please choose id from broker setting", "", "");
				}

				// check new insert
				if (id <= 0)
				{
					// mqtt server connection
					HelperConsoleUI.InsertConnectionSettings(
						out string broker,
						out int port,
						out string user,
						out string pwd,
						out string ca,
						out string cert,
						out string key,
						out string key_pwd);
					// create new object
					selectedMqttSetting = CreateConnectionSetting(broker, port, user, pwd, ca, cert, key, key_pwd);
					return;
				}

				// An id above the count throws; 0 or a negative id, or an empty list, leads to
				// entering a new setting above.
				selectedMqttSetting = mqttConnectionList[id - 1];
			}
		}
		#endregion Create MQTT Connection Setting


		#region Insert Pipeline/Record/Hist command
		/// <summary>
		/// Select Pipeline data.
		/// </summary>
		/// <param name="header"> header of console</param>
		/// <param name="cmdType"> type of pipeline command </param>
		/// <returns> pipeline command object </returns>
		private TcIoTAlySPRuleEnginePipeline_Cmd SelectPipelineDataCommand(string header, TcIoTAlySPRuleEnginePipelineCommandType cmdType)
		{
			bool useLocal = false;
			if (cmdType == TcIoTAlySPRuleEnginePipelineCommandType.Start)
			{
				Output.InfoToConsole("  (1) - Start published pipeline");
				Output.InfoToConsole("  (2) - Start local pipeline configuration");
				// Any answer other than 2 falls through to the published pipeline list.
				int nInput = Output.InputChoiceInt("Please choose", header, "");
				useLocal = (nInput == 2);
			}

			if (useLocal)
			{
				return SelectLocalPipelineConfig(header);
			}

			int id = -1;
			if (pipelineList.Count > 0)
			{
				Output.InfoToConsole("RuleEngine Pipelines:");
				for (int i = 0; i < pipelineList.Count; i++)
				{
					Output.InfoToConsole($"  ({i + 1}) - \"{pipelineList[i].Alias}\" ({pipelineList[i].Pipeline})");
				}
				// check input
				id = Output.InputChoiceInt("Please choose id from pipeline configs", header, "");
			}

			TcIoTAlySPRuleEnginePipeline_Cmd cmd = null;
			// With no published pipelines, or an answer of 0 or below, null is returned and
			// ExecuteFunction sends nothing; a too-large id throws instead.
			if (id > 0)
			{
				// create cmd base
				cmd = new TcIoTAlySPRuleEnginePipeline_Cmd();
				cmd.RuleEnginePipeline = pipelineList[id - 1].Pipeline;
				cmd.RuleEnginePipelineAlias = pipelineList[id - 1].Alias;
				cmd.CommandType = cmdType;

				if (cmdType == TcIoTAlySPRuleEnginePipelineCommandType.Restart)
				{
					TcIoTAlySPRuleEnginePipeline_Desc pipeline = pipelineList[id - 1];

					Output.InfoToConsole("Rules of RuleEngine-Pipeline:");
					// Rule ids are shown as printed by the provider, not as 1-based positions, and
					// the prompt repeats until an existing rule id is entered.
					for (int i = 0; i < pipeline.Rules.Count; i++)
					{
						Output.InfoToConsole($"  ({pipeline.Rules[i].RuleID}) - \"{pipeline.Rules[i].RuleAlias}\" (State: {pipeline.Rules[i].RuleState})");
					}

					do
					{
						// check input
						id = Output.InputChoiceInt("Please choose id from rules", header, "");
					} while (!pipeline.Rules.Any(a => a.RuleID == id));
					// The rule id is the payload the provider uses to pick the rule to restart.
					cmd.Payload = id;
				}
			}

			return cmd;
		}
		/// <summary>
		/// Select local pipeline configuration from disk or file path.
		/// </summary>
		/// <param name="header"> header of console</param>
		/// <returns> pipeline command object </returns>
		private TcIoTAlySPRuleEnginePipeline_Cmd SelectLocalPipelineConfig(string header)
		{
			// Throws NullReferenceException when no provider is selected, since this runs before
			// any connection check.
			Guid providerGuid = alySPInstanceClient.Info.ProviderGuid;
			List<TcIoTAlySPRuleEnginePipeline_Cmd> localConfigs = ReadLocalPipelineConfigs(providerGuid);

			Output.InfoToConsole("Local pipeline configurations:");
			Output.InfoToConsole("  (0) - [Enter file path]");
			for (int i = 0; i < localConfigs.Count; i++)
			{
				Output.InfoToConsole($"  ({i + 1}) - \"{localConfigs[i].RuleEnginePipelineAlias}\" ({localConfigs[i].RuleEnginePipeline})");
			}

			TcIoTAlySPRuleEnginePipeline_Cmd selected = null;

			while (true)
			{
				int nInput = Output.InputChoiceInt("Please choose", header, "");

				if (nInput > 0 && nInput <= localConfigs.Count)
				{
					selected = localConfigs[nInput - 1];
					break;
				}
				else if (nInput == 0)
				{
					string filePath = Output.InputString("Please enter file path to pipeline config (full name with .json extension)", header, false, "");
					selected = ReadPipelineConfigFromFile(filePath);
					if (selected != null)
					{
						break;
					}
					Output.InfoToConsole("Could not read pipeline config from file: '" + filePath + "'");
					// A bad path ends the selection right away instead of asking again, unlike an
					// out-of-range number.
					return null;
				}
				else
				{
					Output.InfoToConsole($"Invalid selection '{nInput}'. Please choose a value between 0 and {localConfigs.Count}.");
				}
			}

			// The selected command is the list entry itself, so these two settings are written
			// onto it; local configs are always sent as Create and tied to the current provider.
			selected.CommandType = TcIoTAlySPRuleEnginePipelineCommandType.CreateStart;
			selected.StorageProvider = providerGuid;

			return selected;
		}

		/// <summary>
		/// Reads all pipeline configuration JSON files from disk for the given provider.
		/// </summary>
		private List<TcIoTAlySPRuleEnginePipeline_Cmd> ReadLocalPipelineConfigs(Guid providerGuid)
		{
			List<TcIoTAlySPRuleEnginePipeline_Cmd> result = new List<TcIoTAlySPRuleEnginePipeline_Cmd>();

			if (!Directory.Exists(LocalRuleEnginePipelinesPath))
			{
				return result;
			}

			foreach (string file in Directory.EnumerateFiles(LocalRuleEnginePipelinesPath, "*.json").ToArray())
			{
				TcIoTAlySPRuleEnginePipeline_Cmd cmd = ReadPipelineConfigFromFile(file);

				// Files that can't be read, or that belong to another provider, are silently
				// skipped; read errors are still printed by ReadPipelineConfigFromFile.
				if (cmd != null && cmd.StorageProvider == providerGuid)
				{
					result.Add(cmd);
				}
			}

			return result;
		}

		/// <summary>
		/// Reads a single pipeline configuration from a JSON file and converts a JObject payload to its string form.
		/// </summary>
		internal TcIoTAlySPRuleEnginePipeline_Cmd ReadPipelineConfigFromFile(string filePath)
		{
			try
			{
				// The extension check ignores case, so ".JSON" is accepted too.
				if (!filePath.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
				{
					Output.InfoToConsole("Error reading pipeline config: File '" + filePath + "' does not have a .json extension. Please provide the full file name including the .json extension.");
					return null;
				}

				TcIoTAlySPRuleEnginePipeline_Cmd cmd = JsonConvert.DeserializeObject<TcIoTAlySPRuleEnginePipeline_Cmd>(File.ReadAllText(filePath));
				// A payload deserialized as a JObject is turned into its JSON text, so the command
				// carries a string payload rather than a Json.NET object.
				if (cmd?.Payload is JObject payload)
				{
					cmd.Payload = payload.ToString();
				}

				return cmd;
			}
			catch (Exception ex)
			{
				Output.InfoToConsole("Error reading pipeline config '" + filePath + "': " + ex.Message);
				return null;
			}
		}

		/// <summary>
		/// Tries to read a local pipeline configuration by Guid from the default local path.
		/// </summary>
		private TcIoTAlySPRuleEnginePipeline_Cmd TryReadLocalPipelineConfig(Guid pipelineGuid)
		{
			// The file name is the guid in its default "D" format, e.g.
			// "xxxxxxxx-xxxx-xxxx-xxxx-xxxxxxxxxxxx.json".
			string filePath = Path.Combine(
				LocalRuleEnginePipelinesPath,
				$"{pipelineGuid}.json");

			if (!File.Exists(filePath))
			{
				return null;
			}

			return ReadPipelineConfigFromFile(filePath);
		}

		/// <summary>
		/// Reads all recording configuration commands from the local RecorderSettings.json file.
		/// </summary>
		private List<TcIoTAlySPRecordData_Cmd> ReadLocalRecordingConfigs(Guid providerGuid)
		{
			List<TcIoTAlySPRecordData_Cmd> result = new List<TcIoTAlySPRecordData_Cmd>();

			if (!File.Exists(LocalRecorderSettingsPath))
			{
				return result;
			}

			try
			{
				RecorderSettings settings = new RecorderSettings();
				settings.ReadFromFile(LocalRecorderSettingsPath);

				foreach (LocalRecordingCmd cmd in settings.RecordingCmdList)
				{
					if (cmd.StorageProviderGuid == providerGuid && cmd.Cmd != null)
					{
						result.Add(cmd.Cmd);
					}
				}
			}
			catch (Exception ex)
			{
				Output.InfoToConsole("Error reading local recording configs: " + ex.Message);
			}

			return result;
		}

		/// <summary>
		/// Select Record data.
		/// </summary>
		/// <param name="header"> header of console</param>
		/// <param name="option0Text"> text for key 0 option </param>
		/// <returns> record command object </returns>
		private TcIoTAlySPRecordData_Cmd SelectRecordDataCommand(string header, string option0Text, bool isStop)
		{
			if (!isStop)
			{
				Output.InfoToConsole("  (1) - Start published pipeline");
				Output.InfoToConsole("  (2) - Start local configured pipeline");
				Output.InfoToConsole("  (3) - Configure new pipeline");

				switch (Output.InputChoiceInt("Please choose", header, ""))
				{
					case 1:
						{
							// Templates are returned as the stored command objects, so StartRecord
							// then writes Recording = Start into the template's own command.
							List<TcIoTAlySPRecordingTemplate_Desc> templates = alySPInstanceClient.RecordingTemplates;

							if (templates == null || templates.Count == 0)
							{
								Output.InfoToConsole("No published pipeline templates available.");
								return null;
							}

							Output.InfoToConsole("Published pipeline templates:");
							for (int i = 0; i < templates.Count; i++)
							{
								Output.InfoToConsole($"  ({i + 1}) - \"{templates[i].RecordingCmd?.Alias}\" ({templates[i].RecordingTemplateGuid})");
							}

							// Keeps asking until a valid id is entered; there is no way back to
							// the menu from here.
							while (true)
							{
								int templateId = Output.InputChoiceInt("Please choose id from templates", header, "");
								if (templateId > 0 && templateId <= templates.Count)
								{
									return templates[templateId - 1].RecordingCmd;
								}

								Output.InfoToConsole($"Invalid selection '{templateId}'. Please choose a value between 1 and {templates.Count}.");
							}
						}

					case 2:
						{
							// Throws NullReferenceException when no provider is selected, before
							// CheckInstanceClient is ever reached.
							List<TcIoTAlySPRecordData_Cmd> localConfigs = ReadLocalRecordingConfigs(alySPInstanceClient.Info.ProviderGuid);

							if (localConfigs.Count == 0)
							{
								Output.InfoToConsole("No local recording configurations available.");
								return null;
							}

							Output.InfoToConsole("Local recording configurations:");
							for (int i = 0; i < localConfigs.Count; i++)
							{
								Output.InfoToConsole($"  ({i + 1}) - \"{localConfigs[i].Alias}\" ({localConfigs[i].RecordName})");
							}

							while (true)
							{
								int configId = Output.InputChoiceInt("Please choose id from local configs", header, "");
								if (configId > 0 && configId <= localConfigs.Count)
								{
									return localConfigs[configId - 1];
								}

								Output.InfoToConsole($"Invalid selection '{configId}'. Please choose a value between 1 and {localConfigs.Count}.");
							}
						}

					case 3:
						{
							InsertRecordingCmdSettings(
								 header,
								 isStop,
								 out Guid recorderGuid,
								 out string alias,
								 out string recordName,
								 out string topic,
								 out int duration,
								 out string ringBuff,
								 out int ringBuffPara,
								 out string dataFormat,
								 out string recMode,
								 out string symbols,
								 out Guid storageGuid,
								 out Guid brokerGuid);

							// add config to list
							TcIoTAlySPRecordData_Cmd cmd = CreateRecordCommand(alias, recordName, topic, duration, ringBuff, ringBuffPara, dataFormat, recMode, symbols, storageGuid, brokerGuid);
							// The new command is remembered so that it shows up in the stop list;
							// the recorder guid is set after creation because CreateRecordCommand
							// always uses the local one.
							recordCmds.Add(cmd);
							cmd.Recorder = recorderGuid;
							return cmd;
						}

					default:
						{
							return null;
						}
				}
			}
			
			
			int id = -1;
			if (recordCmds.Count > 0)
			{
				Output.InfoToConsole("Recordings:");
				Output.InfoToConsole("  (0) - [" + option0Text + "]");
				for (int i = 0; i < recordCmds.Count; i++)
				{
					Output.InfoToConsole($"  ({i + 1}) - \"{recordCmds[i].Alias}\" ({recordCmds[i].RecordName})");
				}
				// check input
				id = Output.InputChoiceInt("Please choose id from record config", header, "");
			}

			TcIoTAlySPRecordData_Cmd cmd2;
			// use configured
			if ((id > 0) && (id <= recordCmds.Count))
			{
				cmd2 = recordCmds[id - 1];
			}
			else // new insert
			{

				InsertRecordingCmdSettings(
					 header,
					 isStop,
					 out Guid recorderGuid,
					 out string alias,
					 out string recordName,
					 out string topic,
					 out int duration,
					 out string ringBuff,
					 out int ringBuffPara,
					 out string dataFormat,
					 out string recMode,
					 out string symbols,
					 out Guid storageGuid,
					 out Guid brokerGuid);

				// add config to list
				cmd2= CreateRecordCommand(alias, recordName, topic, duration, ringBuff, ringBuffPara, dataFormat, recMode, symbols, storageGuid, brokerGuid);
				recordCmds.Add(cmd2);
				// On the stop path this may be a remote recorder guid typed in by the user, so the
				// stop is aimed at that recorder's recording.
				cmd2.Recorder = recorderGuid;
			}

			return cmd2;
		}

		/// <summary>
		/// Select GetHistorical command.
		/// </summary>
		/// <param name="header"> header of console</param>
		/// <returns> get historical command object </returns>
		private TcIoTAlySPGetHistorical_Cmd SelectGetHistoricalCommand(string header)
		{
			int id = -1;
			if (getHistDataCmds.Count > 0)
			{
				Output.InfoToConsole("GetHistorical Cmds:");
				Output.InfoToConsole("  (0) - [Create new GetHistorical cmd]");
				for (int i = 0; i < getHistDataCmds.Count; i++)
				{
					Output.InfoToConsole($"  ({i + 1}) - \"RecordID:{getHistDataCmds[i].RecordID} | Topic:{getHistDataCmds[i].Topic}\"");
				}
				// check input
				id = Output.InputChoiceInt("Please choose id from cmd", header, "");
			}

			TcIoTAlySPGetHistorical_Cmd cmd;
			// A choice beyond the list length throws; 0 or no stored commands leads to entering a
			// new one.
			if (id > 0)
			{
				cmd = getHistDataCmds[id - 1];
			}
			else // new insert
			{
				// insert params
				InputGetHistDataCmdSettings(header,
					out string systemID,
					out string topic,
					out string layout,
					out int recID,
					out long startTime,
					out long endTime,
					out uint maxSampleCnt,
					out long usrSampleTime,
					out string outputFormat,
					out string resultTopic,
					out string symMode,
					out string symbols);

				// create cmd
				cmd = CreateGetHistoricalCommand(systemID, topic, layout, recID, startTime, endTime, maxSampleCnt, usrSampleTime, outputFormat, resultTopic, symMode, symbols);

				// add to config list
				getHistDataCmds.Add(cmd);
			}

			return cmd;
		}

		/// <summary>
		/// Insert parameters for a Pipeline command.
		/// </summary>
		/// <param name="header"> header of console</param>
		/// <param name="isStop">is this a stop command?</param>
		/// <param name="recordingAlias"> alias of recording </param>
		/// <param name="recordName"> name of recording folder</param>
		/// <param name="topic"> topic of recording </param>
		/// <param name="duration"> duration in minutes</param>
		/// <param name="ringBuff"> ringbuffer type [None|TimeBased|DataBased]</param>
		/// <param name="ringBuffPara"> ringbuffer parameter [0|minutes|MB]</param>
		/// <param name="dataFormat"> data format [Bin|Json]</param>
		/// <param name="recMode"> mode [All|Subset] </param>
		/// <param name="symbols"> comma separated symbol list </param>
		/// <param name="storageGuid"> guid of storage for new data </param>
		/// <param name="brokerGuid"> guid of subbroker for new data </param>
		private void InsertRecordingCmdSettings(string header,
			bool isStop,
			out Guid recorderGuid,
			out string alias, out string recordName, out string topic, out int duration,
			out string ringBuff, out int ringBuffPara,
			out string dataFormat, out string recMode, out string symbols, out Guid storageGuid, out Guid brokerGuid)
		{
			storageGuid = Guid.Empty;
			brokerGuid = Guid.Empty;
			recorderGuid = InternalRecorderGuid;

			topic = Output.InputString("Please enter topic", header, false, "");


			alias = Output.InputString("Please enter recording alias", header, false, "");
			string validAlias = Helper.AliasNameValidator.CheckReplaceAlias(alias);
			if (alias != validAlias)
			{
				alias = validAlias;
				Output.InfoToConsole("Updated alias to: " + alias);
			}

			if (!isStop)
			{
				recordName = Output.InputString("Please enter recordname", header, false, "");
				string validRecordName = Helper.AliasNameValidator.CheckReplaceAlias(recordName);
				if (recordName != validRecordName)
				{
					recordName = validRecordName;
					Output.InfoToConsole("Updated record name to: " + recordName);
				}
				duration = Output.InputInt("Please enter duration in minutes", header, "");
				ringBuff = Output.InputString("Please enter ringbuffer [None|TimeBased|DataBased]", header, false, "None");
				ringBuffPara = 0;
				if ((ringBuff != "") && (ringBuff.ToUpper() != "NONE"))
				{
					ringBuffPara = Output.InputInt("Please enter ringbuffer parameter in minutes or MB", header, "");
				}
				dataFormat = Output.InputString("Please enter dataFormat [Bin|Json]", header, false, "Bin");
				recMode = Output.InputString("Please enter recording mode [All|Subset]", header, false, "All");
				symbols = "";
				if ((recMode != "") && (recMode.ToUpper() == "SUBSET"))
				{
					symbols = Output.InputString("Please enter symbols comma separated", header, false, "");
				}

				// find storage guid in storages and find broker in subbranches
				// check if there are storages in info object
				if (alySPInstanceClient != null)
				{
					// Storage and sub-broker selection only exist for providers with major version
					// 2 or later; for older ones, or an unknown version, both guids stay
					// Guid.Empty.
					if (alySPInstanceClient.Version?.Major > 1)
					{
						// get storages
						if (alySPInstanceClient.Info.Slaves?.Count > 0)
						{
							Output.InfoToConsole("Storages:");
							for (int i = 0; i < alySPInstanceClient.Info.Slaves.Count; i++)
							{
								StorageSlaveInfo slaveInfo = alySPInstanceClient.Info.Slaves[i];
								Output.InfoToConsole($"  ({i + 1}) - \"{slaveInfo.Storage.StorageName}\" ({slaveInfo.Storage.DataStorageType})");
							}
							// check input
							int id = Output.InputChoiceInt("Please choose id from storage list", header, "");
							// Neither this choice nor the broker choice below is range-checked; an
							// id outside 1..count throws.
							storageGuid = alySPInstanceClient.Info.Slaves[id - 1].Storage.StorageGUID;
						}

						// get sub broker
						if (subBrokerList.Count > 0)
						{
							Output.InfoToConsole("SubBroker:");

							for (int i = 0; i < subBrokerList.Count; i++)
							{
								Output.InfoToConsole($"  ({i + 1}) - \"{subBrokerList[i].Alias}\" ({subBrokerList[i].Broker})");
							}
							// check input
							int id = Output.InputChoiceInt("Please choose id from broker list", header, "");
							brokerGuid = subBrokerList[id - 1].BrokerGuid;
						}
					}
				}
			}
			else
			{
				if (Output.InputChoiceYesNo("Use remote Recorder guid for recording search?", header))
				{
					string recSearch = Output.InputString("Please insert the used Recorder guid", header, false, "");
					// new Guid(string) throws FormatException for text that is not a guid, and the
					// exception reaches the menu loop.
					recorderGuid = new Guid(recSearch);
				}

				recordName = string.Empty;
				duration = 0;
				ringBuff = "None";
				ringBuffPara = 0;
				dataFormat = "Bin";
				recMode = "All";
				symbols = "";
			}
		}

		/// <summary>
		/// Input parameters for a GetHistorical command.
		/// </summary>
		/// <param name="header"> header of console</param>
		/// <param name="systemID"> System id of TF6000 instance: optional [empty allowed]</param>
		/// <param name="topic"> topic of stream </param>
		/// <param name="layout"> symbol layout (guid as string)</param>
		/// <param name="recID"> id of record to get data from</param>
		/// <param name="startTime"> start time in ns</param>
		/// <param name="endTime"> end time in ns </param>
		/// <param name="maxSampleCnt"> sample count </param>
		/// <param name="usrSampleTime"> sample time</param>
		/// <param name="outputFormat"> output format [Bin|Json]</param>
		/// <param name="resultTopic"> result topic for stream </param>
		/// <param name="symMode"> mode [All|Subset] </param>
		/// <param name="symbols"> comma separated symbol list </param>
		private void InputGetHistDataCmdSettings(string header,
			out string systemID,
			out string topic,
			out string layout,
			out int recID,
			out long startTime,
			out long endTime,
			out uint maxSampleCnt,
			out long usrSampleTime,
			out string outputFormat,
			out string resultTopic,
			out string symMode,
			out string symbols)
		{
			systemID = Output.InputString("Please enter systemID", header, false, "");
			topic = Output.InputString("Please enter topic", header, false, "");
			layout = Output.InputString("Please enter symbol layout", header, false, "");
			// The record id is read as int and widened to long later, so ids above int.MaxValue
			// can't be entered here.
			recID = Output.InputInt("Please enter record id", header, "");
			startTime = Output.InputInt64("Please enter start time in ns", header, "");
			endTime = Output.InputInt64("Please enter end time in ns", header, "");
			maxSampleCnt = Output.InputUInt("Please enter maxSampleCnt default", header, "5000");
			usrSampleTime = Output.InputInt64("Please enter user sampletime default", header, "-1");
			outputFormat = Output.InputString("Please enter outputFormat [Bin|Json]", header, false, "Bin");
			resultTopic = Output.InputString("Please enter result topic", header, false, "");
			symMode = Output.InputString("Please enter symbol mode [All|Subset]", header, false, "All");
			symbols = "";
			if ((symMode != "") && (symMode.ToUpper() == "SUBSET"))
			{
				symbols = Output.InputString("Please enter symbols comma separated", header, false, "");
			}

		}
		#endregion Insert Pipeline/Record/Hist command


		#region Parameter for CMDs
		/// <summary>
		/// Insert Hist Stream Parameter.
		/// </summary>
		/// <param name="header"> header of console</param>
		/// <param name="resultTopic"> result topic </param>
		/// <param name="maxSampleCnt"> maximum sample count </param>
		/// <param name="usrSampleTime"> sample time </param>
		/// <param name="maxPackSize"> maximum package size </param>
		/// <param name="sendduration"> send duration </param>
		private void InsertHistStreamParameter(string header, out string resultTopic, out uint maxSampleCnt, out long usrSampleTime, out int maxPackSize, out int sendduration)
		{
			resultTopic = Output.InputString("Please enter result topic", header, false, "");
			maxSampleCnt = Output.InputUInt("Please enter maxSampleCnt default", header, "5000");
			usrSampleTime = Output.InputInt64("Please enter user sampletime default", header, "-1");
			maxPackSize = Output.InputInt("Please enter maxPackSize in kilobytes", header, "");
			sendduration = Output.InputInt("Please enter sendduration in ms", header, "");
		}

		/// <summary>
		/// Insert parameters for checking if a recording is active.
		/// </summary>
		/// <param name="header"> header of console</param>
		/// <param name="recAlias"> pipeline alias</param>
		/// <param name="recorder"> is recording guid</param>
		private void InsertRecordingActiveParameter(string header, out string recAlias, out Guid recorder)
		{
			recAlias = Output.InputString("Please insert the Alias of the Pipeline", header, false, "");
			// Guid.Empty here means "match by alias only" in CheckRecording.
			recorder = new Guid();
			if (Output.InputChoiceYesNo("Use Recorder guid for Pipeline search?", header))
			{
				string recSearch = Output.InputString("Please insert the used Recorder guid", header, false, "");
				recorder = new Guid(recSearch);
			}
		}
		#endregion Parameter for CMDs


		#region Internal Values
		/// <summary>
		/// Set Header of console
		/// </summary>
		private void SetHeader(out string header)
		{
			// The header shows the broker and the provider comment when both are known, only the
			// broker otherwise, and stays empty before any broker is selected.
			if (selectedMqttSetting != null && alySPInstanceClient != null && alySPInstanceClient.Info != null)
			{
				header = selectedMqttSetting.Broker + " : " + alySPInstanceClient.Info.Comment;
			}
			else
			{
				if (selectedMqttSetting != null)
				{
					header = selectedMqttSetting.Broker ?? "";
				}
				else
				{
					header = "";
				}
			}
		}

		/// <summary>
		/// Check if the client is connected.
		/// </summary>
		/// <exception cref="Exception"> if not connected</exception>
		private void CheckInstanceClient()
		{
			// Every send path calls this first; the exception message is lost in those callers,
			// because their catch blocks return -1.
			if (alySPInstanceClient == null || alySPInstanceClient.Communication == null || !alySPInstanceClient.Communication.Connected)
			{
				throw new Exception("No connected Provider selected.");
			}
		}


		/// <summary>
		/// Check if a recording with a certain name is running!
		/// </summary>
		/// <param name="recordingAlias">Alias of the recording to look for</param>
		/// <param name="recorder">Guid of the recorder used to start recording or null</param>
		/// <returns>true = Alias exists</returns>
		private bool CheckRecording(string recordingAlias, Guid recorder = new Guid())
		{
			// A zero guid disables the recorder filter. The alias compare ignores case, and
			// recordings without a command never match.
			if (recorder == new Guid())
			{
				return alySPInstanceClient.RecordingList.Recordings.Any(r => string.Compare(r.Cmd?.Alias, recordingAlias, true) == 0);
			}
			else
			{
				return alySPInstanceClient.RecordingList.Recordings.Any(r => (string.Compare(r.Cmd?.Alias, recordingAlias, true) == 0) && (r.Cmd.Recorder == recorder));
			}
		}

		private void AddMqttConnection(ConnectionSettings mqttSetting)
		{
			// IsEqualTo decides what counts as a duplicate, so the same broker read from a file
			// and connected to by hand is listed only once.
			if (!mqttConnectionList.Any(c => c.IsEqualTo(mqttSetting)))
			{
				mqttConnectionList.Add(mqttSetting);
			}
		}

		private void AlySPInstanceClient_BrokerAdded(object sender, ValueEventArgs<AlySPBroker_Desc> e)
		{
			// Handlers append without any de-duplication, so the list can only be reset by
			// clearing it on a client change.
			subBrokerList.Add(e.Value);
		}

		private void AlySPInstanceClient_RuleEnginePipeline_Receive(object sender, ValueEventArgs<TcIoTAlySPRuleEnginePipeline_Desc> e)
		{
			pipelineList.Add(e.Value);
		}

		private void AlySPInstanceClient_RuleEnginePipeline_Changed(object sender, ValueEventArgs<TcIoTAlySPRuleEnginePipeline_Desc> e)
		{
			// A changed pipeline replaces every entry with the same guid, keeping one entry per
			// pipeline; it then moves to the end of the menu list, shifting the ids shown.
			pipelineList.RemoveAll(a => a.Pipeline == e.Value.Pipeline);
			pipelineList.Add(e.Value);
		}

		private void Communication_Trace(object sender, TcIoTTraceEventArgs e)
		{
			// Only error-level trace messages that carry text are printed; all other trace output
			// is dropped.
			if (e.TraceSeverity == Severity.Error && !string.IsNullOrEmpty(e.Message))
			{
				// Show any internal errors hit.
				Output.ErrorToConsole("Communication: " + e.Message);
			}
		}
		#endregion Internal Values
	}
}
