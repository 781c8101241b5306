/*
 * Takes the internal communication and store but keeps neither; Execute does no work and returns a
 * task yielding false.
 */
using System.Threading.Tasks;
using TwinCAT.Analytics.StorageProvider.InternalCommunication;
using TwinCAT.Analytics.StorageProvider.Payload.Cmd;

namespace TwinCAT.Analytics.StorageProvider.Storage.Services
{
	public class InfoService
	{
		public InfoService(StorageSlaveCommunication_Slave_Base internalComm, DataStore store) { }

		public Task Execute(byte[] data)
		{
			return Task.Run(() => { return false; });
		}
	}
}
