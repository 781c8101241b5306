/*
 * InfoService takes a communication client and a store but keeps neither. Execute ignores data and
 * queues a Task.Run whose lambda returns false, exposed only as a plain Task.
 */
using System.Threading.Tasks;
using TwinCAT.Analytics.StorageProvider.InternalCommunication;
using TwinCAT.Analytics.StorageProvider.Storage;

namespace TwinCAT.Analytics.StorageProvider.StorageSlave.SubProcessSlave.Services.Function
{
    public class InfoService
    {
        public InfoService(InternalCommunication.SlaveComm_Client internalComm, DataStore store)
        {
        }

        public System.Threading.Tasks.Task Execute(byte[] data)
        {
            return System.Threading.Tasks.Task.Run(() =>
            {
                return false;
            });
        }
    }
}
