/*
 * Publishes the provider's internal log entries as event messages over a message server of its
 * own, built on the given instance server's topic, ID and communication. Start hooks the log
 * list's change notifications, the storage handler's message event and the connection events, then
 * sends the whole list once. Every entry is routed by its Category to a general, storage or
 * rule-engine event send. General and rule-engine messages take their ID from the entry's list
 * position, while storage messages use a per-storage counter kept in StorageLogIds. After a
 * reconnect the change handler is reattached and the full list is resent.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using TwinCAT.Analytics.StorageProvider.Communication;
using TwinCAT.Analytics.StorageProvider.Communication.Client;
using TwinCAT.Analytics.StorageProvider.Communication.Server;
using TwinCAT.Analytics.StorageProvider.Helper;
using TwinCAT.Analytics.StorageProvider.Logger;
using TwinCAT.Analytics.StorageProvider.Payload.Msg;
using TwinCAT.Analytics.StorageProvider.Settings;
using TwinCAT.Analytics.StorageProvider.StorageHandler;
using TwinCAT.Analytics.StorageProvider.StorageSlave.EvtArgs;
using TwinCAT.Analytics.StorageProvider.Server.Services.Helper;
using TwinCAT.IoT.Definition;

namespace TwinCAT.Analytics.StorageProvider.Services {
    class ProvideMessagesService : IProviderService, IDisposable {
        /// <summary>
        /// The crypted flag is only stored in Crypted.
        /// </summary>
        internal ProvideMessagesService(ITcAlyStorageProviderInstanceServer instanceServer, IStorageHandle storageHandler, ObservableCollection<InternalLog> logList, int maxStorageLogs, bool crypted = false) 
        {
            TcAlyStorageProviderInstanceServer messageServer = new TcAlyStorageProviderInstanceServer(instanceServer.ClientFactory);
            // Leaves exactly one trailing slash: "a/b//" and "a/b" both become "a/b/".
            messageServer.MainTopic = instanceServer.MainTopic.TrimEnd('/') + "/";
            messageServer.ProviderGuid = instanceServer.ProviderGuid;
            messageServer.Flags = IotClientFlags.AttachCommunication;
            InstanceServer = messageServer;
            // The new server is initialised with the given instance server's Communication instead
            // of a connection of its own.
            InstanceServer.Init(instanceServer.Communication, "ProvideMessagesService");
            StorageHandler = storageHandler;
            LogList = logList;
            MaxStorageLogs = maxStorageLogs;
            Crypted = crypted;
            // ensure every distributor Guid has a valid message ID (TcIoTMsg_BaseMsg.ID = 0 is an invalid value and would cause messages being unable to be received from the subscription message client)
            StorageLogIds = new ConcurrentDictionary<Guid, uint>();
            
        }
        
        private ITcAlyStorageProviderInstanceServer InstanceServer {
            get;
        }
        private IStorageHandle StorageHandler {
            get;
        }
        private ObservableCollection<InternalLog> LogList {
            get;
        }
        public bool Crypted {
            get;
            set;
        }
        /// <summary>
        /// Serializes every SendMessages call, so a full resend and sends triggered by list changes
        /// do not interleave.
        /// </summary>
        private readonly object lockSend = new object();
        public event EventHandler<ProviderErrorEventArgs> ProviderError;
        /// <summary>
        /// Upper bound for the per-storage message IDs; with 100 they run 1..99 and then start at 1
        /// again, and with 1 or less every storage message gets ID 1.
        /// </summary>
        private int MaxStorageLogs = 0;

        #region IProviderService Implementation

        public void Start() {
            // When not connected nothing is subscribed, so no later connection event starts the
            // service; Start has to be called again.
            if(InstanceServer.Connected == true) {

                InstanceServer.Communication.ConnectionEstablished += Communication_ConnectionEstablished;
                InstanceServer.Communication.ConnectionClosed += Communication_ConnectionClosed;
                
                StorageHandler.NewMessage += NewStorageMessage;
                LogList.CollectionChanged += LogList_CollectionChanged;
                ASP_Logging.LogServerDebug("Provide Messages started.");
                // Sends the complete current log list once.
                Reload();
            } else {
                ASP_Logging.LogServerError("Provide Messages: Cannot start because Client could not be connected.");
            }
        }

        /// <summary>
        /// Removing a handler that was never added has no effect, so Stop also works after a failed
        /// Start.
        /// </summary>
        public void Stop() {
            StorageHandler.NewMessage -= NewStorageMessage;
            LogList.CollectionChanged -= LogList_CollectionChanged;

            
            if(InstanceServer.Communication != null) {
                InstanceServer.Communication.ConnectionEstablished -= Communication_ConnectionEstablished;
                InstanceServer.Communication.ConnectionClosed -= Communication_ConnectionClosed;
            }
            // Disposes the message server created in the constructor.
            InstanceServer.Dispose();
            ASP_Logging.LogServerInfo("Provide Messages stopped.");
        }

        public void Reload() {
            SendAll();
        }

        #endregion





        #region Send Functions
        private void SendAll() {
            // A snapshot list, so entries added while sending do not disturb the loop; starting at
            // 0 gives general messages the IDs 1 to Count.
            SendMessages(LogList.ToList(), 0, "SendAll");
        }
        private void LogList_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e) {
            // Only additions and replacements are sent; removals, moves and resets send nothing.
            // NewStartingIndex is the base for IDs, so an entry added at index 5 gets ID 6.
            if(e.Action == NotifyCollectionChangedAction.Add || e.Action == NotifyCollectionChangedAction.Replace) {
                SendMessages(e.NewItems.Cast<InternalLog>().ToList(), e.NewStartingIndex, "CollectionChanged");
            }
        }
        /// <summary>
        /// The skipped-send warning is itself added to the log list, which is why the SendType
        /// check below exists. Skipped entries and failed sends also advance startIndex, so the IDs
        /// keep matching list positions.
        /// </summary>
        private void SendMessages(List<InternalLog> logs, int startIndex = 0, string SendType = "") {
            lock (lockSend) {
                if (!InstanceServer.Connected) {
                    // Not for a change of the log list itself: the warning is a new entry there and
                    // would call this again without end.
                    if (SendType != "CollectionChanged")
                        ASP_Logging.LogServerWarning("Provide Messages: " + SendType + " skipped, client is not connected.");
                    return;
                }

                try {
                    int failCounter = 0;
                    int lastResultCode = -1;
                    for (int i = 0; i < logs.Count; i++) {
                        switch (logs[i].Category) {
                            case "ASP_Service":
                            case "ASP_Server":
                            case "ASP_Distributor":
                            // Entries with an empty category are sent as general events.
                            case "":
                                lastResultCode = SendEvtMsg(startIndex + 1, logs[i]);
                                break;

                            default:
                                // Cleanup and storage entries are both sent as storage events with
                                // their own ID counters.
                                if (logs[i].Category.StartsWith("ASP_Cleanup")) {
                                    lastResultCode = SendStorageEvtMsg(logs[i]);
                                } else if (logs[i].Category.StartsWith("ASP_Storage")) {
                                    lastResultCode = SendStorageEvtMsg(logs[i]);
                                } else {
                                    switch (logs[i].Category) {
                                        case "ASP_RuleEngine":
                                            lastResultCode = SendRuleEngineEvtMsg(startIndex + 1, logs[i]);
                                            break;

                                        default:
                                            // An unknown category is skipped and counts as sent.
                                            lastResultCode = 0;
                                            break;
                                    }
                                }

                                break;
                        }

                        if (lastResultCode != 0) {
                            failCounter++;
                        }
                        // The loop stops on the 11th failure; the remaining entries of this batch
                        // are not sent.
                        if (failCounter > 10) {
                            //after 10 messages that failed to send, stop processing bulk messages ...(e.g. from storage cleanup task triggered with delay)
                            break;
                        }

                        startIndex++;
                    }
                    if (failCounter > 10) {
                        ASP_Logging.LogServerError($"Provide Messages: {SendType} cancelled, after {failCounter} messages failed to send. (last Failure ErrorCode:{lastResultCode})");
                    } else if (failCounter > 0) {
                        ASP_Logging.LogServerWarning($"Provide Messages: {SendType}: {failCounter}/{logs.Count} messages failed to send (last Failure ErrorCode:{lastResultCode})");
                    }
                } catch (Exception ex) {
                    ASP_Logging.LogServerError("Provide Messages: Error sending Message \"" + SendType + "\": " + ex.Message);
                }
            }
        }
        private int SendEvtMsg(int idx, InternalLog log) {
            try {
                string message = log.Message;
                using (TcIoTAlySPEvent_Msg messageObj = new TcIoTAlySPEvent_Msg(false) {
                    ID = (uint)idx,
                    Timestamp = log.Timestamp,
                    Message = message,
                    Severity = log.Severity
                })
                {
                    var resultCode = InstanceServer.SendEventMessage(messageObj);
                    if (resultCode != 0) {
                        // pub/sub not worked: no exception thrown here, error code of message sending is catched by return value from TcIoT.Pub/Sub MessageClient
                        ASP_Logging.LogServerError($"Provide Messages: SendEventMessage failed with result={resultCode}, idx={idx}, Message='{message}'");
                    }
                    return resultCode;
                }
            } catch (Exception ex) {
                ASP_Logging.LogServerError("Provide Messages: " + ex.Message, ex.StackTrace);
                return -1;
            }
        }

        private ConcurrentDictionary<Guid, uint> StorageLogIds { get; }
        private int SendStorageEvtMsg(InternalLog log) {
            try {
                // An entry without Data counts as sent without sending anything. Data of any other
                // type than this tuple throws on the cast and yields -1.
                if (log.Data != null) {
                    (Guid storageGuid, string storageName, long storageMsgID) = ((Guid, string, long))log.Data;

                    // just to ensure the Dictionary has an entry for this service Guid
                    StorageLogIds.GetOrAdd(storageGuid, 1);
                    // Uses the current counter value; it is advanced only after a successful send,
                    // so a failed message leaves the ID free for the next one.
                    var messageId = StorageLogIds[storageGuid];
                    string message = log.Message;
                    using (TcIoTAlySPEvent_StorageMsg messageObj = new TcIoTAlySPEvent_StorageMsg(false) { ID = messageId, StorageMessageID = storageMsgID, Timestamp = log.Timestamp, Message = message, Severity = log.Severity, StorageGuid = storageGuid }) {
                        var resultCode = InstanceServer.SendStorageEventMessage(messageObj, messageObj.ID);
                        if(resultCode != 0) {
                            // pub/sub not worked: no exception thrown here, error code of message sending is catched by return value from TcIoT.Pub/Sub MessageClient
                            ASP_Logging.LogServerError($"Provide Messages: Error sending StorageEventMessage with result={resultCode}, StorageGuid={storageGuid}, Message='{message}'");
                        } else {
                            // Wraps before reaching MaxStorageLogs: with 100, ID 99 becomes 100,
                            // which is >= 100, so the next ID is 1.
                            StorageLogIds[storageGuid]++;
                            if (StorageLogIds[storageGuid] >= MaxStorageLogs)
                                StorageLogIds[storageGuid] = 1;
                        }

                        return resultCode;
                    }
                }

                return 0;
            }
            catch (Exception ex) {
                ASP_Logging.LogServerError("Provide Messages: " + ex.Message, ex.StackTrace);
                return -1;
            }
        }

        /// <summary>
        /// Works like SendEvtMsg but sends on the rule engine channel; an exception yields -1.
        /// </summary>
        private int SendRuleEngineEvtMsg(int idx, InternalLog log) {
            try {
                using(TcIoTAlySPEvent_Msg messageObj = new TcIoTAlySPEvent_Msg(false) {
                    ID = (uint)idx,
                    Timestamp = log.Timestamp,
                    Message = log.Message,
                    Severity = log.Severity
                })
                {
                    var resultCode = InstanceServer.SendRuleEngineEventMessage(messageObj);
                    if (resultCode != 0) {
                        // pub/sub not worked: no exception thrown here, error code of message sending is catched by return value from TcIoT.Pub/Sub MessageClient
                        ASP_Logging.LogServerError($"Provide Messages: Sending RuleEngineEventMessage failed with result={resultCode}, idx={idx}, Message='{log.Message}'");
                    }
                    return resultCode;
                }
            } catch (Exception ex) {
                ASP_Logging.LogServerError("Provide Messages: Error sending Rule Engine Message:  " + ex.Message, ex.StackTrace);
                return -1;
            }
        }

        #endregion

        #region EventHandler
        private void NewStorageMessage(object sender, StorageMessageEventArgs msgEvent) {
            // Storage messages with empty text are dropped; the others are handed to ASP_Logging
            // along with the storage's Guid, name and message ID.
            if(!String.IsNullOrEmpty(msgEvent.Message))
                ASP_Logging.LogStorageSpecific(msgEvent.Severity, msgEvent.Message, msgEvent.StorageGuid, msgEvent.StorageName, msgEvent.MsgID);
        }

        private void Communication_ConnectionEstablished(object sender, EventArgs e) {
            ASP_Logging.LogServerInfo("Provide Messages: Connection Established");
            // Removing before adding keeps the handler from being attached twice; Reload then
            // resends the whole list, including entries added while the connection was closed.
            LogList.CollectionChanged -= LogList_CollectionChanged;
            LogList.CollectionChanged += LogList_CollectionChanged;
            Reload();
        }
        private void Communication_ConnectionClosed(object sender, EventArgs eventArgs) {
            // While closed, new entries are not sent one by one; they go out with the full resend
            // once the connection is back.
            LogList.CollectionChanged -= LogList_CollectionChanged;
            ASP_Logging.LogServerWarning("Provide Messages: Client closed.");
        }

        #endregion

        #region Event Emitter

        protected void OnProviderError(ProviderErrorEventArgs e) {
            ProviderError?.Invoke(this, e);
        }

        #endregion


        public void Dispose() {
            
        }
    }
}
