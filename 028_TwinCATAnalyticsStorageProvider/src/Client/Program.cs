/*
 * Parses the command line and drives TcAlyStorageProviderConsoleUI through one run, returning an
 * exit code. Run first handles the modes that need no broker connection (interactive launch, help,
 * creating provider, broker or storage configs, data import) and returns at once. Otherwise it
 * connects in one of three ways and, if that succeeds, works through a fixed series of action
 * flags. Several actions may run in one call, and the last one run sets the result.
 * ReadStorageInfos and ParseTlsType turn storage options into the settings object and enum the UI
 * expects, throwing on values they cannot map.
 */
using System;
using System.IO;
using System.Net;
using System.Linq;

namespace TwinCAT.Analytics.StorageProvider.Client
{
	class Program
	{
		/// <summary>
		/// Wraps the raw arguments and a new console UI and hands both to Run, whose integer
		/// becomes the process exit code.
		/// </summary>
		static int Main(string[] args)
		{
			Arguments arg = new Arguments(args);
			TcAlyStorageProviderConsoleUI consoleUI = new TcAlyStorageProviderConsoleUI();
			return Run(arg, consoleUI);
		}

		/// <summary>
		/// Interner Main mit bereits erzeugter Console UI.
		/// Wird von unserem Service genutzt, um die parallel laufende Server-Console auszulesen und darüber zu arbeiten.
		/// </summary>
		/// <param name="consoleUI"></param>
		internal static int Run(Arguments arguments, TcAlyStorageProviderConsoleUI consoleUI)
		{
			// Holds the result of the connect step and then of each later action. Every action
			// that runs overwrites it, so with several action flags only the last result is
			// returned.
			int iResult = 0;

			// Any exception from argument parsing or from the UI ends in the catch and yields 255.
			// This includes the exceptions thrown below for missing pipeline or rule arguments.
			try
			{
				//ohne Argumente die Console UI starten
				if (!arguments.Exist)
				{
					// Without arguments the interactive menu runs instead, and its end counts as
					// success.
					consoleUI.Launch();
					return 0;
				}

				//nur Help angebeben, Console ausgeben und Programm beenden
				if (arguments.HasFlag(Arguments.cHelp))
				{
					consoleUI.Help();
					return 0;
				}

				// create local provider config
				if (arguments.HasFlag(Arguments.cCreateConfig))
				{
					// Config creation runs without connecting. An optional broker config and an
					// optional storage config come first, and their GUIDs feed the local provider
					// config; a skipped step leaves Guid.Empty.
					var mainTopic = arguments.GetValue(Arguments.cMainTopic);
					var comment = arguments.GetValue(Arguments.cComment);
					bool eventLogTrace = arguments.GetValueBool(Arguments.cEventLogTrace);
					bool debugLog = arguments.GetValueBool(Arguments.cDebugLog);
					Guid mqttConfigGuid = Guid.Empty;
					Guid storageConfigGuid = Guid.Empty;
					int resultCode = 0;
					if (arguments.HasFlag(Arguments.cBroker))
					{
						var broker = arguments.GetValue(Arguments.cBroker);
						// 1883 is the standard unencrypted MQTT port, used unless a port argument
						// is given; the other connection paths below use the same default.
						int port = 1883;
						if (arguments.HasFlag(Arguments.cPort))
						{
							port = arguments.GetValueInt(Arguments.cPort);
						}
						// The broker name serves as both alias and host name here. The result is
						// added to resultCode so that a non-zero step can block the provider
						// config below.
						resultCode += consoleUI.CreateMessageBrokerConfig(
							broker,
							broker,
							port,
							arguments.GetValue(Arguments.cUser),
							arguments.GetValue(Arguments.cPassword),
							arguments.GetValue(Arguments.cCA_Cert),
							arguments.GetValue(Arguments.cCert),
							arguments.GetValue(Arguments.cKey_Cert),
							arguments.GetValue(Arguments.cKey_Pwd),
							out mqttConfigGuid
							);
					}
					if (arguments.HasFlag(Arguments.cStorageType))
					{
						var storageType = ReadStorageInfos(arguments, out var storageCLIInfos);
						resultCode += consoleUI.CreateStorageConfig(storageType, storageCLIInfos, out storageConfigGuid);
					}
					// The provider config is written only when the summed codes of the steps above
					// are 0; otherwise that sum is returned. Skipped steps contribute 0.
					if (resultCode == 0)
					{
						resultCode = consoleUI.CreateLocalProviderConfig(mainTopic, comment, eventLogTrace, debugLog, mqttConfigGuid, storageConfigGuid, Guid.Empty);
					}
					return resultCode;
				}

				// create broker config
				if (arguments.HasFlag(Arguments.cCreateBrokerConfig))
				{
					var broker = arguments.GetValue(Arguments.cBroker);
					int port = 1883;
					if (arguments.HasFlag(Arguments.cPort))
					{
						port = arguments.GetValueInt(Arguments.cPort);
					}
					Console.WriteLine($"Creating message broker config with name '{broker}'");
					// Same call as in the provider path, but here the result is reported and
					// returned directly. Success is reported only when the code is 0 and a
					// non-empty GUID came back.
					int resultCode = consoleUI.CreateMessageBrokerConfig(
						alias: broker,
						broker: broker,
						port: port,
						user: arguments.GetValue(Arguments.cUser),
						pwd: arguments.GetValue(Arguments.cPassword),
						ca: arguments.GetValue(Arguments.cCA_Cert),
						cert: arguments.GetValue(Arguments.cCert),
						key: arguments.GetValue(Arguments.cKey_Cert),
						key_pwd: arguments.GetValue(Arguments.cKey_Pwd),
						out Guid mqttConfigGuid
                        );
					if (resultCode == 0 && mqttConfigGuid != Guid.Empty)
					{
						Console.WriteLine($"Message broker config successfully created with guid '{mqttConfigGuid}'");
					}
					else
					{
						Console.WriteLine($"Failed to create message broker config. Result code: {resultCode}");
					}
					return resultCode;
				}

				// create storage config
				if (arguments.HasFlag(Arguments.cCreateStorageConfig))
				{
					// ReadStorageInfos throws on an unknown storage type, which the catch turns
					// into exit code 255 before any config is created.
					var storageType = ReadStorageInfos(arguments, out var storageCLIInfos);
					Console.WriteLine($"Creating storage config for type '{storageType}' with name '{storageCLIInfos.storageName}'");
					int resultCode = consoleUI.CreateStorageConfig(
						storageType,
						storageCLIInfos,
						out var storageConfigGuid
                        );
					if (resultCode == 0 && storageConfigGuid != Guid.Empty)
					{
						Console.WriteLine($"Storage config successfully created with guid '{storageConfigGuid}'");
					}
					else
					{
						Console.WriteLine($"Failed to create storage config. Result code: {resultCode}");
					}
					return resultCode;
				}

				// start data import
				if (arguments.HasFlag(Arguments.cDataImport))
				{
					// Data import also returns without connecting. All its inputs go through as
					// raw strings for the UI to interpret.
					iResult = consoleUI.StartDataImport(
						arguments.GetValue(Arguments.cSourcePath),
						arguments.GetValue(Arguments.cStorageType),
						arguments.GetValue(Arguments.cStorage),
						arguments.GetValue(Arguments.cCopyData),
						arguments.GetValue(Arguments.cTopic),
						arguments.GetValue(Arguments.cRecAlias),
						arguments.GetValue(Arguments.cRecName),
						arguments.GetValue(Arguments.cSystemID),
						arguments.GetValue(Arguments.cSystemIDAlias),
						arguments.GetValue(Arguments.cAddress),
						arguments.GetValue(Arguments.cLatitude),
						arguments.GetValue(Arguments.cLongitude));

					return iResult;
				}

				//wir verbinden uns mit einem lokalen Provider, dem Defaultprovider des lokalen IoT-Brokers
				if (arguments.HasFlag(Arguments.cLocal))
				{
					// Exactly one connection path is used, in this priority: the local default
					// provider, then a config file with an optional provider, then explicit broker
					// settings.
					iResult = consoleUI.Connect();
				}

				//wir verbinden uns mit einem anderen Provider (local/remote) auf der Basis eines bereits vorhandenen Configfiles
				else if (arguments.HasFlag(Arguments.cConfig))
				{
					iResult = consoleUI.Connect(arguments.GetValue(Arguments.cConfig), arguments.GetValue(Arguments.cProvider));
				}

				//wir verbinden uns neu
				else
				{
					int port = 1883;
					if (arguments.HasFlag(Arguments.cPort))
					{
						port = arguments.GetValueInt(Arguments.cPort);
					}
					
					iResult = consoleUI.Connect(
						arguments.GetValue(Arguments.cBroker),
						port,
						arguments.GetValue(Arguments.cUser),
						arguments.GetValue(Arguments.cPassword),
						arguments.GetValue(Arguments.cCA_Cert),
						arguments.GetValue(Arguments.cCert),
						arguments.GetValue(Arguments.cKey_Cert),
						arguments.GetValue(Arguments.cKey_Pwd),
						arguments.GetValue(Arguments.cProvider)
						);

				}

				//Verbindung fehlgeschlagen
				if (iResult != 0)
					return iResult;



				//wir starten eine Pipline
				if (arguments.HasFlag(Arguments.cStartPipe))
				{
					//über Konfig-File
					if (arguments.HasFlag(Arguments.cPipelineConfigFile))
					{
						// Pipeline start prefers a config file over a GUID. With neither, the
						// thrown exception ends the whole run with 255, and every later flag is
						// skipped.
						iResult = consoleUI.StartPipelineFromFile(arguments.GetValue(Arguments.cPipelineConfigFile));
					}
					//über GUID
					else if (arguments.HasFlag(Arguments.cPipeline))
					{
						iResult = consoleUI.StartPipeline(arguments.GetValue(Arguments.cPipeline));
					}
					else
					{
						throw new Exception("No pipeline guid or config file found");
					}
				}

				//wir stoppen eine Pipline
				if (arguments.HasFlag(Arguments.cStopPipe))
				{
					if (arguments.HasFlag(Arguments.cPipeline))
					{
						iResult = consoleUI.StopPipeline(arguments.GetValue(Arguments.cPipeline));
					}
					else
					{
						throw new Exception("No pipeline guid found");
					}
				}

				//wir starten eine Rule innerhalb Pipline neu
				if (arguments.HasFlag(Arguments.cRestartRule))
				{
					if (arguments.HasFlag(Arguments.cPipeline) && arguments.HasFlag(Arguments.cRuleID))
					{
						// Restart needs both a pipeline GUID and a rule id; the id is read as an
						// int.
						iResult = consoleUI.RestartRule(arguments.GetValue(Arguments.cPipeline), arguments.GetValueInt(Arguments.cRuleID));
					}
					else
					{
						throw new Exception("No pipeline guid or no rule-id found");
					}
				}

				//wir starten eine Aufnahme
				if (arguments.HasFlag(Arguments.cStartRec))
				{
					// The config flag that selected the connection above also switches recording
					// to commands from that config file. The command is picked by alias when one
					// is given and by numeric id otherwise.
					if (arguments.HasFlag(Arguments.cConfig))
					{
						// execute recording from config file
						if (arguments.HasFlag(Arguments.cConfigCmdAlias))
						{
							iResult = consoleUI.StartRecord(arguments.GetValue(Arguments.cConfigCmdAlias));
						}
						else
						{
							iResult = consoleUI.StartRecord(arguments.GetValueInt(Arguments.cConfigCmdID));
						}
					}
					else
					{
						// execute recording from command line arguments
						iResult = consoleUI.StartRecord(
							arguments.GetValue(Arguments.cRecAlias),
							arguments.GetValue(Arguments.cRecName),
							arguments.GetValue(Arguments.cTopic),
							arguments.GetValueInt(Arguments.cDuration),
							arguments.GetValue(Arguments.cRingbuffer),
							arguments.GetValueInt(Arguments.cRingBufferPara),
							arguments.GetValue(Arguments.cDataFormat),
							arguments.GetValue(Arguments.cRecMode),
							arguments.GetValue(Arguments.cSymbols),
							arguments.GetValue(Arguments.cStorage),
							arguments.GetValue(Arguments.cSubBroker)
							);
					}
				}

				//wir stoppen eine Aufnahme
				if (arguments.HasFlag(Arguments.cStopRec))
				{
					//wir stoppen eine Aufnahme
					if (arguments.HasFlag(Arguments.cConfig))
					{
						// stop recording from config file
						if (arguments.HasFlag(Arguments.cConfigCmdAlias))
						{
							iResult = consoleUI.StopRecord(arguments.GetValue(Arguments.cConfigCmdAlias));
						}
						else
						{
							iResult = consoleUI.StopRecord(arguments.GetValueInt(Arguments.cConfigCmdID));
						}
					}
					else
					{
						// stop recording from command line arguments
						iResult = consoleUI.StopRecord(
							arguments.GetValue(Arguments.cRecAlias),
							arguments.GetValue(Arguments.cRecName),
							arguments.GetValue(Arguments.cTopic),
							arguments.GetValueInt(Arguments.cDuration),
							arguments.GetValue(Arguments.cRingbuffer),
							arguments.GetValueInt(Arguments.cRingBufferPara),
							arguments.GetValue(Arguments.cDataFormat),
							arguments.GetValue(Arguments.cRecMode),
							arguments.GetValue(Arguments.cSymbols),
							arguments.GetValue(Arguments.cStorage),
							arguments.GetValue(Arguments.cSubBroker)
						);
					}
				}

				//wir brechen alle Aufnahmen ab
				if (arguments.HasFlag(Arguments.cCancelAllRec))
				{
					iResult = consoleUI.CancelAllRecordings();
				}

				//wir starten einen Historischen Stream
				if (arguments.HasFlag(Arguments.cGetHistorical))
				{
					// Times and sample counts are converted here to 64-bit and unsigned integers,
					// so the UI receives numbers rather than strings.
					iResult = consoleUI.GetHistoricalData(
							systemID: arguments.GetValue(Arguments.cSystemID),
							topic: arguments.GetValue(Arguments.cTopic),
							layout: arguments.GetValue(Arguments.cLayout),
							recID: arguments.GetValueInt(Arguments.cRecordID),
							startTime: arguments.GetValueInt64(Arguments.cStartTime),
							endTime: arguments.GetValueInt64(Arguments.cEndTime),
							maxSampleCnt: arguments.GetValueUInt(Arguments.cMaxSampleCnt),
							usrSampleTime: arguments.GetValueInt64(Arguments.cUserSampleTime),
							outputFormat: arguments.GetValue(Arguments.cDataFormat),
							resultTopic: arguments.GetValue(Arguments.cResultTopic),
							symMode: arguments.GetValue(Arguments.cSymbolMode),
							symbols: arguments.GetValue(Arguments.cSymbols));
				}

				//wir stoppen einen historischen Stream
				if (arguments.HasFlag(Arguments.cStopHistorical))
				{
					iResult = consoleUI.StopHistoricalStream(arguments.GetValue(Arguments.cResultTopic));
				}

				//wir updaten einen historischen Stream
				if (arguments.HasFlag(Arguments.cUpdateHistorical))
				{
					iResult = consoleUI.UpdateHistoricalStream(
							arguments.GetValue(Arguments.cResultTopic),
							arguments.GetValueUInt(Arguments.cMaxSampleCnt),
							arguments.GetValueInt64(Arguments.cUserSampleTime),
							arguments.GetValueInt(Arguments.cMaxPackSize),
							 arguments.GetValueInt(Arguments.cSendDuration)
						);
				}

				//wir stoppen alle historischen Streams
				if (arguments.HasFlag(Arguments.cCancelAllHist))
				{
					iResult = consoleUI.CancelAllHistoricalStreams();
				}

				//wir loeschen historische Streams aelter als
				if (arguments.HasFlag(Arguments.cDeleteRecordingsOlderThan))
				{
					// DateTime.TryParse uses the current culture, so the accepted date format
					// depends on the machine. A date that does not parse gives -1 without calling
					// the UI.
					if (!DateTime.TryParse(arguments.GetValue(Arguments.cDateTimeOlderThan), out var dtOldest))
					{
						iResult = -1;
					}
					else
					{
						iResult = consoleUI.Delete_AllHistoricalDataOlderThan(dtOldest, arguments.GetValue(Arguments.cStreamTopic));
					}
				}

				//wir schliessen das Programm
				return iResult;
			}
			catch (Exception e)
			{
				// Any exception is printed and mapped to 255.
				Output.ExceptionToConsole(e);
				return 255;
			}
			finally
			{
				try
				{
					// Close runs on every exit, including the early returns. Errors while closing
					// are swallowed so they cannot replace the result or the 255.
					consoleUI.Close();
				}
				catch
				{
				}
			}

		}

		/// <summary>
		/// Fills StorageCLIInfos from the arguments, passing each field's current value as the
		/// fallback so that options not given keep the defaults of a new StorageCLIInfos. Then it
		/// validates the storage type and, if no name was given, generates one.
		/// </summary>
		internal static ASP_Enum.eStoreType ReadStorageInfos(Arguments arguments, out TcAlyStorageProviderConsoleUI.StorageCLIInfos storageCLIInfos)
		{
			storageCLIInfos = new TcAlyStorageProviderConsoleUI.StorageCLIInfos();
			storageCLIInfos.storageName = arguments.GetValue(Arguments.cStorageName, storageCLIInfos.storageName);
			storageCLIInfos.storageComment = arguments.GetValue(Arguments.cStorageComment, storageCLIInfos.storageComment);
			// The storage connection string argument fills both folderPath here and connString
			// below.
			storageCLIInfos.folderPath = arguments.GetValue(Arguments.cStorageConnString, storageCLIInfos.folderPath);
			storageCLIInfos.maxDuration = arguments.GetValueInt(Arguments.cMaxDuration, storageCLIInfos.maxDuration);
			storageCLIInfos.maxWriteLen = arguments.GetValueInt64(Arguments.cMaxWriteLen, storageCLIInfos.maxWriteLen);
			storageCLIInfos.fileSizeThresholdMB = arguments.GetValueInt(Arguments.cFileSizeThresholdMB, storageCLIInfos.fileSizeThresholdMB);
			storageCLIInfos.decimalPlaces = arguments.GetValueInt(Arguments.cDecimalPlaces, storageCLIInfos.decimalPlaces);
			storageCLIInfos.timestampFormat = arguments.GetValue(Arguments.cTimestampFormat, storageCLIInfos.timestampFormat);
			storageCLIInfos.fileEncoding = arguments.GetValue(Arguments.cFileEncoding, storageCLIInfos.fileEncoding);
			storageCLIInfos.arrayMode = arguments.GetValue(Arguments.cArrayMode, storageCLIInfos.arrayMode);
			storageCLIInfos.server = arguments.GetValue(Arguments.cServer, storageCLIInfos.server);
			storageCLIInfos.database = arguments.GetValue(Arguments.cDatabase, storageCLIInfos.database);
			storageCLIInfos.user = arguments.GetValue(Arguments.cStoreUser, storageCLIInfos.user);
			storageCLIInfos.pwd = arguments.GetValue(Arguments.cStorePwd, storageCLIInfos.pwd);
			storageCLIInfos.port = arguments.GetValue(Arguments.cStorePort, storageCLIInfos.port);
			storageCLIInfos.org = arguments.GetValue(Arguments.cOrg, storageCLIInfos.org);
			storageCLIInfos.bucket = arguments.GetValue(Arguments.cBucket, storageCLIInfos.bucket);
			storageCLIInfos.token = arguments.GetValue(Arguments.cToken, storageCLIInfos.token);
			storageCLIInfos.containerName = arguments.GetValue(Arguments.cContainerName, storageCLIInfos.containerName);
			storageCLIInfos.connString = arguments.GetValue(Arguments.cStorageConnString, storageCLIInfos.connString);
			// TLS type goes through ParseTlsType, which keeps the default when the option is blank
			// and throws on an unknown value.
			storageCLIInfos.tlsType = ParseTlsType(arguments.GetValue(Arguments.cTlsType), storageCLIInfos.tlsType);
			storageCLIInfos.poolSize = arguments.GetValueInt(Arguments.cPoolSize, storageCLIInfos.poolSize);

			// parse storage type
			var storageTypeName = arguments.GetValue(Arguments.cStorageType);
			// Rejects empty input and purely numeric strings, which Enum.TryParse would accept
			// even without a matching member. It also rejects names that match no member and the
			// empty member itself. Names are matched ignoring case.
			if (string.IsNullOrWhiteSpace(storageTypeName)
				|| int.TryParse(storageTypeName, out _)
				|| !Enum.TryParse<ASP_Enum.eStoreType>(storageTypeName, ignoreCase: true, out var storageType)
				|| storageType == ASP_Enum.eStoreType.empty)
			{
				// The message lists every member name except empty as the valid choices.
				throw new Exception($"Unknown storage type '{storageTypeName}'. Valid values: {string.Join(", ", Enum.GetNames(typeof(ASP_Enum.eStoreType)).Where(n => n != nameof(ASP_Enum.eStoreType.empty)))}");
			}

			if (string.IsNullOrWhiteSpace(storageCLIInfos.storageName))
			{
				// The default name combines the type with the local time to the second, so two
				// configs of the same type created in the same second get the same name.
				storageCLIInfos.storageName = $"Storage_{storageType}_{DateTime.Now:yyyyMMddHHmmss}";
			}
			return storageType;
        }

		/// <summary>
		/// Maps a user string to SecurityProtocolType: blank input returns defaultValue. Dots are
		/// removed, so "Tls1.2" becomes "Tls12", the enum member name.
		/// </summary>
		internal static System.Net.SecurityProtocolType ParseTlsType(string value, System.Net.SecurityProtocolType defaultValue)
        {
			if (string.IsNullOrWhiteSpace(value))
			{
				return defaultValue;
            }
			var s = value.Trim().Replace(".", "");
			// "Tls1.0" becomes "Tls10", but the enum names TLS 1.0 just Tls, so it is renamed
			// before lookup.
			if (s.Equals("Tls10", StringComparison.OrdinalIgnoreCase))
			{
				s = nameof(System.Net.SecurityProtocolType.Tls);
			}
			// Numeric strings are refused because Enum.TryParse would accept them. Any other
			// member name, matched ignoring case, is returned, so the accepted values go beyond
			// the four listed in the error.
			if (!int.TryParse(s, out _) && Enum.TryParse<System.Net.SecurityProtocolType>(s, ignoreCase: true, out var tlsType))
			{
				return tlsType;
			}
			throw new Exception($"Unknown TLS type '{value}'. Valid values: Tls1.0, Tls1.1, Tls1.2, Tls1.3");
		}

	}
};
