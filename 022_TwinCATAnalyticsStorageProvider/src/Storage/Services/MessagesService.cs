/*
 * Runs message commands on a worker task. Only Clear does anything; Log and Reporting are accepted
 * and ignored. Errors are logged, not thrown to the caller.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using TwinCAT.Analytics.StorageProvider.ASP_Enum;
using TwinCAT.Analytics.StorageProvider.InternalCommunication;
using TwinCAT.Analytics.StorageProvider.Logger;
using TwinCAT.Analytics.StorageProvider.Payload.Cmd;

namespace TwinCAT.Analytics.StorageProvider.Storage.Services
{
	internal class MessagesService
	{
		internal MessagesService(StorageSlaveCommunication_Slave_Base internalComm, ObservableCollection<InternalLog> logList, int maxMsgCount)
		{
			InternalComm = internalComm;
			LogList = logList;
			MaxMessageCount = maxMsgCount;
		}

		private StorageSlaveCommunication_Slave_Base InternalComm { get; }
		private ObservableCollection<InternalLog> LogList { get; }

		public int MaxMessageCount { get; private set; }

		/// <summary>
		/// Execute an messageAction, contained in the commad from the main task
		/// </summary>
		/// <param name="cmd">message command</param>
		public Task Execute(TcIoTAlySPMessages_Cmd cmd)
		{
			return Task.Run(() =>
			{
				try
				{
					switch (cmd.Service) //mode == messageService
					{
						case MessageService.Clear: //clear list
							{
								// The local list changes only when the internal clear call returns
								// 0; any other result leaves it as is.
								if (InternalComm.ClearEventMessage(MaxMessageCount, cmd.MessageID) == 0)
								{
									if (cmd.MessageID == 0)
									{
										LogList.Clear();
									}
									else
									{
										// MessageID 0 clears everything; otherwise it is a 1-based
										// position, so id 3 removes LogList[2] and only when at
										// least 3 entries exist.
										if (LogList.Count >= cmd.MessageID) //message ids 
										{
											LogList.RemoveAt((int)cmd.MessageID - 1);
										}
									}
								}
							}
							break;
						case MessageService.Log: //json logger
							{
							}
							break;
						case MessageService.Reporting: //reporting logger
							{
							}
							break;
						default:
							break;
					}
				}
				catch (Exception e)
				{
					ASP_Logging.LogServerError($"Message Service: {e.Message}", e.StackTrace);
				}

			});
		}
	}
}
