using System;
using System.Linq;
using System.Threading.Tasks;
using TwinCAT.Analytics.StorageProvider.ASP_Enum;
using TwinCAT.Analytics.StorageProvider.InternalCommunication;
using TwinCAT.Analytics.StorageProvider.Logger;
using TwinCAT.Analytics.StorageProvider.MQTT;
using TwinCAT.Analytics.StorageProvider.Payload.Cmd;
using TwinCAT.Analytics.StorageProvider.Storage.Services.Helper;
using TwinCAT.IoT.Definition;
using TwinCAT.IoT.MQTT;

namespace TwinCAT.Analytics.StorageProvider.Storage.Services
{
	internal class RecordStreamService
	{
		internal RecordStreamService(StorageSlaveCommunication_Slave_Base internalComm, DataStore store,
									 RecordDataProcessList recorderList, bool crypted = false)
		{
			Storage = store;
			// Subscribing here lets recordings created while storage was offline start once it
			// connects.
			Storage.ConnectionEstablished += OnStorageConnectionEstablished;
			InternalComm = internalComm;
			RecorderList = recorderList;
			Crypted = crypted;
		}

		private StorageSlaveCommunication_Slave_Base InternalComm { get; }
		private RecordDataProcessList RecorderList { get; }
		private bool Crypted { get; set; }
		private DataStore Storage { get; set; }

		public Task Execute(TcIoTAlySPRecordData_Cmd cmd, IMqttConnectionSettings connSettings, Guid recordDataGuid)
		{
			return Task.Run(() =>
			{
				try
				{
					switch (cmd.Recording) // recordData cmd type = set mode == recordDataMode
					{
						case RecordMode.Create:
						case RecordMode.CreateHot:
							{
								ITcIoTCommunication communication;
								// Without explicit settings, the default communication's MQTT
								// settings are copied, which requires the default to be an MQTT
								// communication.
								if (connSettings != null)
									communication = new TcIoTCommunication_MQTT(connSettings);
								else
									communication = new TcIoTCommunication_MQTT((InternalComm.DefaultTcIoTCommunication as TcIoTCommunication_MQTT).Settings);
								//create, but do not start
								{
									RecorderList.Create(communication,
										Storage.CreateNewInstance(), //create own instance to assure thread safety
										cmd, recordDataGuid);

									// When storage is offline the recorder stays created but
									// unstarted; the connection handler starts it later.
									if (Storage.StorageStatus == eStorageStatus.Online)
									{
										if (!RecorderList.Start(recordDataGuid))
										{
											// The exception is caught below and only logged, so
											// the caller never sees a start failure.
											throw new Exception($"Start recording of [{cmd.Topic}] failed.");
										}
									}
									else
									{
										ASP_Logging.LogStorageWarning($"Recording [{cmd.Alias}] created, but storage source is not reachable. Waiting for storage to connect.");
									}
								}
								Task.Delay(100).Wait(); //wait for storage instance to be fully created
							}
							break;
						case RecordMode.Stop:
						case RecordMode.StopHot:
							{
								//stop via id (prior selected via createHot == standard)
								if (recordDataGuid != Guid.Empty)
								{
									RecorderList.Stop(recordDataGuid); //stop via id if exist
								}
								else //stop with topic and model path
								{
									RecorderList.Stop(cmd); //stop via model path and topic
								}
							}
							break;
						default:
							break;
					}
				}
				catch (Exception e)
				{
					ASP_Logging.LogServerError($"RecordData: {e.Message}", e.StackTrace);
				}
			});
		}

		/// <summary>
		/// Starts every recorder left in the StorageUnavailable state; a failed start is logged and
		/// the loop continues with the rest.
		/// </summary>
		private void OnStorageConnectionEstablished(object sender, EventArgs evt)
		{
			//check, if there is any recordDataProcess with state storage_unavailable = created, but unstarted
			foreach (var process in RecorderList.Items.Where(s => (s.Status == RecordingState.StorageUnavailable)))
			{
				if (!RecorderList.Start(process.RecordDataGuid))
				{
					ASP_Logging.LogServerError($"start recording of [{process.Command.Topic}] failed", "");
				}
			}
		}
	}
}
