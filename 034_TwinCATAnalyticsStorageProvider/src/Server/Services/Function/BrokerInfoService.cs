/*
 * Decodes a broker-info update command from raw bytes and asks the broker manager to refresh the
 * topic list of the broker identified by the command's Guid, doing the work on a thread-pool task.
 */
using System;
using System.Threading.Tasks;
using TwinCAT.Analytics.StorageProvider.Helper.Interfaces;
using TwinCAT.Analytics.StorageProvider.Logger;
using TwinCAT.Analytics.StorageProvider.Payload.Cmd;
using TwinCAT.Analytics.StorageProvider.Services;

namespace TwinCAT.Analytics.StorageProvider.Server.Services.Function
{
    internal class BrokerInfoService : IFunctionService
    {
        IBrokerMan BrokerManager;

        internal BrokerInfoService(IBrokerMan brokerMan, bool crypted = false)
        {
            BrokerManager = brokerMan;
            Crypted = crypted;
        }
        private bool Crypted { get; set; }

        public Task Execute(byte[] data)
        {
            return Task.Run(() =>
            {
                try
                {
                    TcIoTAlySPUpdateBrokerInfo_Cmd updateBrokerInfoCmd = new TcIoTAlySPUpdateBrokerInfo_Cmd(data);
                    ASP_Logging.LogServerDebug($"Refresh of Broker Info for Broker: {updateBrokerInfoCmd.BrokerGuid} initialized.");
                    // The refresh is keyed only by the Guid; no other field of the decoded command
                    // is read.
                    BrokerManager.RefreshBrokerTopicList(updateBrokerInfoCmd.BrokerGuid);
                }
                catch (Exception e)
                {
                    // A malformed payload or a failing refresh is logged with its stack trace and
                    // swallowed, so the returned task completes normally.
                    ASP_Logging.LogServerError("Cancel Service: " + e.Message, e.StackTrace);
                }
            });
        }
    }
}
