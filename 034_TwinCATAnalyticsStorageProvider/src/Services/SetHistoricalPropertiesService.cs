/*
 * Parses set-historical-properties commands on a worker task and hands them unchanged to the
 * storage handle. Parsing or storage failures are logged and swallowed, so the returned task never
 * faults.
 */
using System;
using System.Threading.Tasks;
using TwinCAT.Analytics.StorageProvider.Helper;
using TwinCAT.Analytics.StorageProvider.Logger;
using TwinCAT.Analytics.StorageProvider.Payload.Cmd;

namespace TwinCAT.Analytics.StorageProvider.Services
{
    internal class SetHistoricalPropertiesService : IFunctionService
    {
        internal SetHistoricalPropertiesService(IStorageHandle storageHandler)
        {
            StorageHandler = storageHandler;
        }

        private IStorageHandle StorageHandler { get; }

        public Task Execute(byte[] data)
        {
            return Task.Run(() =>
            {
                 try
                {
                    // Decoding and storing sit in one try, so a bad payload skips
                    // SetHistoricalProperties.
                    TcIoTAlySPSetHistoricalProperties_Cmd cmd = new TcIoTAlySPSetHistoricalProperties_Cmd(data);
                    StorageHandler.SetHistoricalProperties(cmd);
                }
                catch (Exception ex)
                {
                    ASP_Logging.LogServerError("SetHistoricalProperties Execute: " + ex.Message, ex.StackTrace);
                }
            });
        }
    }
}
