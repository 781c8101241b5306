/*
 * Applies historical properties to a stored recording or record on a worker task, using the
 * store's lookup and set methods. Failures, including a command naming neither target, are logged
 * and the task still completes normally.
 */
using System;
using System.Threading.Tasks;
using TwinCAT.Analytics.StorageProvider.Info;
using TwinCAT.Analytics.StorageProvider.Logger;
using TwinCAT.Analytics.StorageProvider.Payload.Cmd;

namespace TwinCAT.Analytics.StorageProvider.Storage.Services
{
	internal class SetHistoricalPropertiesService
	{
		internal SetHistoricalPropertiesService(DataStore store)
		{
			Storage = store;
		}

		private DataStore Storage { get; set; }

		public Task Execute(TcIoTAlySPSetHistoricalProperties_Cmd cmd)
		{
			return Task.Run(() =>
			{
				try
				{
					// RecordingID wins when both ids are set; RecordID is used only when
					// RecordingID is 0.
					if (cmd.RecordingID != 0)
					{
						HistoricalRecordingInfo info = Storage.GetRecording(cmd.RecordingID);

						Storage.SetHistoricalPropertiesOfRecording(info, cmd.Properties, cmd.SymbolProperties, cmd.CmdType);
					}
					else if (cmd.RecordID != 0)
					{
						RecordInfo info = null;

						info = Storage.GetRecordInfo(cmd.RecordID);

						Storage.SetHistoricalPropertiesOfRecord(info, cmd.Properties, cmd.CmdType);
					}
					else
					{
						throw new Exception($"SetHistoricalProperties - Invalid cmd parameter");
					}
				}
				catch (Exception e)
				{
					ASP_Logging.LogServerError($"SetHistoricalProperties: {e.Message}", e.StackTrace);
				}
			});
		}
	}
}
