/*
 * Handles a get-target-info command. Execute parses the bytes on a worker task, looks up the
 * broker by Guid and starts a GetTargetInfoObject reader, keeping the reader in a list. When the
 * reader raises its event, the handler either sends a description to the command's result topic or
 * logs an error if symbol info or stream description is missing, which is the timeout case. In
 * both cases the handler unsubscribes and drops the reader from the list. Failures in Execute are
 * logged, not rethrown, so the returned task completes normally.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using TwinCAT.Analytics.StorageProvider.Communication.Server;
using TwinCAT.Analytics.StorageProvider.Helper.Interfaces;
using TwinCAT.Analytics.StorageProvider.Logger;
using TwinCAT.Analytics.StorageProvider.Payload.Cmd;
using TwinCAT.Analytics.StorageProvider.Payload.Desc;
using TwinCAT.IoT.Definition;

namespace TwinCAT.Analytics.StorageProvider.Services
{
    internal class GetTargetInfoService : IFunctionService
    {
        /// <summary>
        /// Holds the in-flight readers so they stay referenced until their completion event removes
        /// them. Access to the list is locked, since it is changed both from worker threads and from
        /// timer or client callbacks.
        /// </summary>
        private List<GetTargetInfoObject> _getTargetInfoObjects = new List<GetTargetInfoObject>();
        internal GetTargetInfoService(ITcAlyStorageProviderInstanceServer instanceServer, IBrokerMan brokerMan)
        {
            InstanceServer = instanceServer;
            BrokerMan = brokerMan;
        }

        public ITcAlyStorageProviderInstanceServer InstanceServer { get; }
        private IBrokerMan BrokerMan { get; }

        public Task Execute(byte[] data)
        {
            return Task.Run(() =>
            {
                try
                {
                    TcIoTAlySPGetTargetInfo_Cmd cmd = new TcIoTAlySPGetTargetInfo_Cmd(data);

                    IExternalBroker broker = BrokerMan.GetBroker(cmd.BrokerGuid);
                    // For an unknown broker Guid, the request ends after logging, and no reply is
                    // sent to the result topic.
                    if (broker is null) 
                    {
                        ASP_Logging.LogServerError("GetTargetInfo Execute: Broker not found for Guid: " + cmd.BrokerGuid.ToString());
                        return; 
                    }

                    ASP_Logging.LogServerDebug($"Received request for Target: {cmd.TargetName} on Broker: {cmd.BrokerGuid}. Start retrieving StreamClient.");


                    GetTargetInfoObject getTargetInfoObject = new GetTargetInfoObject();
                    // The reader is stored before it starts, so the service holds a reference
                    // while the request is pending.
                    lock (_getTargetInfoObjects)
                    {
                        _getTargetInfoObjects.Add(getTargetInfoObject);
                    }
                    // Subscribing before GetStreamClient ensures the handler is attached before
                    // the timer or client callbacks can raise the event.
                    getTargetInfoObject.OnReadStreamData += GetTargetInfoObject_OnReadStreamData;
                    getTargetInfoObject.GetStreamClient(cmd, broker);


                }
                catch (Exception ex)
                {
                    ASP_Logging.LogServerError("GetTargetInfo - Execute: " + ex.Message, ex.StackTrace);
                }
            });
        }

        private void GetTargetInfoObject_OnReadStreamData(object sender, EventArgs e)
        {
            if (sender is GetTargetInfoObject timeoutObj)
            {
                // The reader raises the same event on success and on timeout; the two nulls tell
                // them apart.
                if (timeoutObj.SymbolInfo is not null && timeoutObj.StreamDesc is not null)
                {

                    // A null result topic is sent as an empty string.
                    string resultTopic = timeoutObj.Cmd.ResultTopic ?? "";


                        // Symbols are the raw symbol bytes as base64, for example bytes 0x01 0x02
                        // become "AQI=". StreamType comes from re-parsing the description's raw
                        // data and falls back to an empty string when null.
                        TcIoTAlySPGetTargetInfo_Desc desc = new TcIoTAlySPGetTargetInfo_Desc()
                        {
                            BrokerGuid = timeoutObj.Cmd.BrokerGuid,
                            TargetName = timeoutObj.Cmd.TargetName,
                            Symbols = Convert.ToBase64String(timeoutObj.SymbolInfo.RawData),
                            SystemID = timeoutObj.StreamDesc.SystemID,
                            CycleTime = timeoutObj.StreamDesc.CycleTime,
                            StreamType = new TwinCAT.IoT.Communication.PayLoad.TcIoTStream_Desc(timeoutObj.StreamDesc.RawData).StreamType ?? String.Empty
                        };
                        InstanceServer.SendData(resultTopic, desc);
                    

                }
                else
                {
                    ASP_Logging.LogServerError($"GetTargetInfo -  Could not get info: {timeoutObj.Cmd.BrokerGuid} - {timeoutObj.Cmd.TargetName}");

                }

                // Unsubscribing and removing from the list happen in both branches, so a finished
                // reader is released whether or not it succeeded.
                timeoutObj.OnReadStreamData -= GetTargetInfoObject_OnReadStreamData;
                lock (_getTargetInfoObjects)
                {
                    _getTargetInfoObjects.Remove(timeoutObj);
                }

                timeoutObj = null;
            }
        }
    }
}
