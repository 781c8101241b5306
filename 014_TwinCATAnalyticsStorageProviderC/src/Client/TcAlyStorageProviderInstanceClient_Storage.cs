/*
 * Delivers storage-related traffic from an instance client. A second, internal IoT client
 * subscribes to the wildcard descriptor topic of every historical stream and, on request, to
 * individual symbol topics. Incoming descriptors are parsed and filtered by StorageGuid before
 * HistoricalStreamDesc_Receive fires, while symbol payloads are forwarded raw. Separately, the
 * shared Client's byte stream is listened to for storage messages, and commands go out through it
 * on topics built by CreateTopic. ConnectToStoreStreams must run before RequestRawSymbolInfo or
 * RemoveRawSymbolInfo, because both use the internal client. Every operation comes in an async and
 * a blocking form with the same steps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using TwinCAT.Analytics.StorageProvider.Payload.Cmd;
using TwinCAT.Analytics.StorageProvider.Payload.Desc;

using TwinCAT.Analytics.StorageProvider.ASP_Enum;

namespace TwinCAT.Analytics.StorageProvider.Communication.Client
{
    public class TcAlyStorageProviderInstanceClient_Storage : ITcAlyStorageProviderInstanceClient_Storage
    {
        #region Member

        /// <summary>
        /// Created by ConnectToStoreStreams and set back to null by DisconnectFromStoreStreams; the
        /// symbol request and remove methods dereference it, so streams must be connected first.
        /// </summary>
        TcIoTClientBase _InternalClient;
        /// <summary>
        /// Wildcard descriptor topic, e.g. WorkTopic "w/" gives "w/Historical/+/Bin/Tx/Desc", where
        /// "+" matches any one stream segment.
        /// </summary>
        string _SubscribeTopic;
        /// <summary>
        /// Prefix of the message topics; while it is still null, Client_Bytes_Received forwards
        /// every message the shared client receives.
        /// </summary>
        string _StoreMessageTopic;
        #endregion

        #region Properties
        public string StorageGuid { get; }
        public ITcAlyStorageProviderInstanceClient Client { get; }
        #endregion


        #region Events
        /// <summary>
        /// receives descriptor of historical streams
        /// if <see cref="StorageGuid" /> is not Empty and <see cref="HistoricalStreamDescEventArgs.Description">Descriptor</see> `Storage` is Empty, the descriptor is forwarded without checking the Storage
        /// </summary>
        public event EventHandler<HistoricalStreamDescEventArgs> HistoricalStreamDesc_Receive;
        public event EventHandler<DataEventArgs> HistoricalStreamSymbols_Receive;
        public event EventHandler<StorageProviderEventMessageEventArgs> EventMsg_Receive;
        #endregion


        #region CTor / DTor
        /// <summary>
        /// An empty StorageGuid disables the storage filter in InternalClient_Bytes_Receive, so
        /// descriptors of all storages are forwarded.
        /// </summary>
        public TcAlyStorageProviderInstanceClient_Storage(ITcAlyStorageProviderInstanceClient client) : this(client, string.Empty)
        {
        }

        public TcAlyStorageProviderInstanceClient_Storage(ITcAlyStorageProviderInstanceClient client, string storageGuid)
        {
            this.Client = client;
            // Subscribed here rather than in ConnectToStoreMessages, so EventMsg_Receive can fire
            // as soon as the shared client delivers data.
            this.Client.Bytes_Receive += Client_Bytes_Received;
            this.StorageGuid = storageGuid;
        }
        #endregion

        #region Async operation
        public async Task ConnectToStoreStreamsAsync(string identifier = "")
        {
            _InternalClient = new TcIoTClientBase(Client.ClientFactory.CreateTcIoTClientInstance());
            _InternalClient.Init(Client.Communication, identifier);
            _InternalClient.Bytes_Receive += InternalClient_Bytes_Receive;
            // Example: WorkTopic "w" and the fixed segments give "w/Historical/+/Bin/Tx/Desc".
            _SubscribeTopic = CreateTopic(Client.WorkTopic.TrimEnd('/'), "Historical", "+", "Bin", "Tx", "Desc");
            await _InternalClient.AddNotificationAsync(_SubscribeTopic);
        }


        public async Task DisconnectFromStoreStreamsAsync()
        {
            // Makes the call a no-op when streams were never connected or were already
            // disconnected.
            if (_InternalClient != null)
            {
                _InternalClient.Bytes_Receive -= InternalClient_Bytes_Receive;
                await _InternalClient.DeleteNotificationAsync(_SubscribeTopic);
                // Symbol topics added by RequestRawSymbolInfo are unsubscribed in one call, and
                // the list is cleared so a later connect starts with no remembered subscriptions.
                if (_SymbolTopicList.Count > 0)
                {
                    await _InternalClient.DeleteNotificationAsync(_SymbolTopicList.ToArray());
                    _SymbolTopicList.Clear();
                }
                _InternalClient.Dispose();
                _InternalClient = null;
            }
        }


        public Task<int> ConnectToStoreMessagesAsync()
        {
            // Example: MainTopic "m", provider g, StorageGuid s give
            // "m/TcAnalyticsStorageProvider/g/Slaves/s/Messages"; with an empty StorageGuid that
            // segment is dropped, giving ".../Slaves/Messages".
            _StoreMessageTopic = CreateTopic(Client.MainTopic, "TcAnalyticsStorageProvider", Client.ProviderGuid.ToString(), "Slaves", StorageGuid, "Messages");
            // The trailing "/+" subscribes to every direct child of the message topic.
            return Client.AddNotificationAsync(_StoreMessageTopic + "/+");
        }


        public Task DisconnectFromStoreMessagesAsync()
        {
            return Client.DeleteNotificationAsync(_StoreMessageTopic + "/+");
        }


        public Task<int> ClearMessagesAsync()
        {
            using (TcIoTAlySPMessages_Cmd cmd = new TcIoTAlySPMessages_Cmd())
            {
                // Differs from ClearMessageAsync only in sending ID 0 instead of a caller-supplied
                // ID.
                cmd.MessageID = 0;
                cmd.ResultTopic = CreateTopic(Client.MainTopic, "TcAnalyticsStorageProvider", Client.ProviderGuid.ToString(), "Slaves", StorageGuid);
                cmd.Service = MessageService.Delete;
                return Client.SendMessagesCmdAsync(cmd);
            }
        }


        public Task<int> ClearMessageAsync(uint msgID)
        {
            using (TcIoTAlySPMessages_Cmd cmd = new TcIoTAlySPMessages_Cmd())
            {
                cmd.MessageID = msgID;
                cmd.ResultTopic = CreateTopic(Client.MainTopic, "TcAnalyticsStorageProvider", Client.ProviderGuid.ToString(), "Slaves", StorageGuid);
                cmd.Service = MessageService.Delete;
                return Client.SendMessagesCmdAsync(cmd);
            }
        }


        public async Task<int> SendStorageControlCommandAsync(TcIoTAlySPSlaveControl_Cmd cmd)
        {
            // CreateTopic trims the slashes around the last item, so this becomes
            // "m/TcAnalyticsStorageProvider/g/Services/StorageControl/Cmd" and contains no
            // StorageGuid segment.
            string storageTopic = CreateTopic(Client.MainTopic, "TcAnalyticsStorageProvider", Client.ProviderGuid.ToString(), "/Services/StorageControl/Cmd");
            string tmp = cmd.JsonString;
            // Any exception from reconnecting or sending becomes -1, so callers see failure only
            // through the return value.
            try
            {
                if (!Client.Connected)
                {
                    await Client.ReconnectAsync();
                }
                return await Client.SendDataAsync(storageTopic, cmd.RawData);
            }
            catch
            {
                return -1;
            }
        }


        public Task<int> RequestRawSymbolInfoAsync(string topic)
        {
            string subTopic = topic;
            // Accepts either a stream's base topic or its full symbol topic, e.g.
            // "x/Historical/Stream_5" becomes "x/Historical/Stream_5/Bin/Tx/Symbols".
            if (!subTopic.EndsWith("Bin/Tx/Symbols"))
            {
                subTopic = CreateTopic(topic, "Bin/Tx/Symbols");
            }
            // The list prevents a second subscription for the same topic; a repeated request
            // returns 0 without contacting the broker.
            if (!_SymbolTopicList.Contains(subTopic))
            {
                _SymbolTopicList.Add(subTopic);
                return this._InternalClient.AddNotificationAsync(subTopic);
            }
            else
            {
                return Task.FromResult<int>(0);
            }
        }
        #endregion


        #region Non-Blocking methods
        /// <summary>
        /// Symbol topics currently subscribed on _InternalClient; it is shared by the request,
        /// remove and disconnect methods.
        /// </summary>
        List<string> _SymbolTopicList = new List<string>();

        public void ConnectToStoreStreams()
        {
            _InternalClient = new TcIoTClientBase(Client.ClientFactory.CreateTcIoTClientInstance());
            // The blocking variant always initialises with an empty identifier.
            _InternalClient.Init(Client.Communication, "");
            _InternalClient.Bytes_Receive += InternalClient_Bytes_Receive;
            _SubscribeTopic = CreateTopic(Client.WorkTopic.TrimEnd('/'), "Historical", "+", "Bin", "Tx", "Desc");
            _InternalClient.AddNotification(_SubscribeTopic);
        }


        public void DisconnectFromStoreStreams()
        {
            if (_InternalClient != null)
            {
                _InternalClient.Bytes_Receive -= InternalClient_Bytes_Receive;
                _InternalClient.DeleteNotification(_SubscribeTopic);
                if (_SymbolTopicList.Count > 0)
                {
                    _InternalClient.DeleteNotification(_SymbolTopicList.ToArray());
                    _SymbolTopicList.Clear();
                }
                _InternalClient.Dispose();
                _InternalClient = null;
            }
        }


        public int ConnectToStoreMessages()
        {
            _StoreMessageTopic = CreateTopic(Client.MainTopic, "TcAnalyticsStorageProvider", Client.ProviderGuid.ToString(), "Slaves", StorageGuid, "Messages");
            return Client.AddNotification(_StoreMessageTopic + "/+");
        }


        public void DisconnectFromStoreMessages()
        {
            Client.DeleteNotification(_StoreMessageTopic + "/+");
        }


        public int ClearMessages()
        {
            using (TcIoTAlySPMessages_Cmd cmd = new TcIoTAlySPMessages_Cmd())
            {
                cmd.MessageID = 0;
                cmd.ResultTopic = CreateTopic(Client.MainTopic, "TcAnalyticsStorageProvider", Client.ProviderGuid.ToString(), "Slaves", StorageGuid);
                cmd.Service = MessageService.Delete;
                return Client.SendMessagesCmd(cmd);
            }
        }


        public int ClearMessage(uint msgID)
        {
            using (TcIoTAlySPMessages_Cmd cmd = new TcIoTAlySPMessages_Cmd())
            {
                cmd.MessageID = msgID;
                cmd.ResultTopic = CreateTopic(Client.MainTopic, "TcAnalyticsStorageProvider", Client.ProviderGuid.ToString(), "Slaves", StorageGuid);
                cmd.Service = MessageService.Delete;
                return Client.SendMessagesCmd(cmd);
            }
        }


        public int SendStorageControlCommand(TcIoTAlySPSlaveControl_Cmd cmd)
        {
            string storageTopic = CreateTopic(Client.MainTopic, "TcAnalyticsStorageProvider", Client.ProviderGuid.ToString(), "/Services/StorageControl/Cmd");
            string tmp = cmd.JsonString;
            try
            {
                if (!Client.Connected)
                {
                    Client.Reconnect();
                }
                return Client.SendData(storageTopic, cmd.RawData);
            }
            catch
            {
                return -1;
            }
        }


        public int RequestRawSymbolInfo(string topic)
        {
            string subTopic = topic;
            if (!subTopic.EndsWith("Bin/Tx/Symbols"))
            {
                subTopic = CreateTopic(topic, "Bin/Tx/Symbols");
            }
            if (!_SymbolTopicList.Contains(subTopic))
            {
                _SymbolTopicList.Add(subTopic);
                return this._InternalClient.AddNotification(subTopic);
            }
            else
            {
                return 0;
            }
        }


        public void RemoveRawSymbolInfo(string topic)
        {
            string subTopic = topic;
            if (!subTopic.EndsWith("Bin/Tx/Symbols"))
            {
                subTopic = CreateTopic(topic, "Bin/Tx/Symbols");
            }
            // Remove returns false for a topic that was never requested, so no unsubscribe is sent
            // for it.
            if (_SymbolTopicList.Remove(subTopic))
            {
                this._InternalClient.DeleteNotification(subTopic);
            }
        }
        #endregion

        #region Internal event handler

        void InternalClient_Bytes_Receive(object sender, DataEventArgs e)
        {
            // e.Sender holds the full topic; stripping the suffix gives the stream topic, e.g.
            // "w/Historical/Stream_5/Bin/Tx/Desc" becomes "w/Historical/Stream_5".
            if (e.Sender.EndsWith("/Bin/Tx/Desc"))
            {
                string hstTopic = e.Sender.Substring(0, e.Sender.Length - "/Bin/Tx/Desc".Length);
                // An empty payload is forwarded with a null descriptor and skips the storage
                // filter.
                if (e.EmptyData)
                {
                    this.OnHistoricalStreamDesc_Receive(hstTopic, null);
                }
                else
                {
                    TcIoTAlySPHistoricalStream_Desc hstDesc = new TcIoTAlySPHistoricalStream_Desc(e.Data, false);
                    // The descriptor passes when no filter is set, when it names no storage, or
                    // when its GUID matches. Guid.ToString() yields lowercase hyphenated text, so
                    // a StorageGuid in uppercase or with braces never matches.
                    if (string.IsNullOrEmpty(this.StorageGuid)
                        || hstDesc.Storage == System.Guid.Empty
                        || hstDesc.Storage.ToString() == this.StorageGuid)
                    {
                        OnHistoricalStreamDesc_Receive(hstTopic, hstDesc);
                    }
                }
            }
            else if (e.Sender.EndsWith("/Bin/Tx/Symbols"))
            {
                // These topics arrive only after RequestRawSymbolInfo has subscribed them on the
                // internal client.
                OnHistoricalStreamSymbol_Receive(e.Sender.Substring(0, e.Sender.Length - "/Bin/Tx/Symbols".Length), e.Data);
            }
        }

        void Client_Bytes_Received(object sender, DataEventArgs e)
        {
            // Uses a prefix match, so every subtopic under the message topic is forwarded.
            if (_StoreMessageTopic == null || e.Sender.StartsWith(_StoreMessageTopic))
                this.OnStoreMessage_Receive(e.Sender, e.Data);
        }

        protected void OnHistoricalStreamDesc_Receive(string topic, TcIoTAlySPHistoricalStream_Desc desc)
        {
            this.HistoricalStreamDesc_Receive?.Invoke(this, new HistoricalStreamDescEventArgs(topic, desc));
        }

        protected void OnHistoricalStreamSymbol_Receive(string topic, byte[] symbolInfo)
        {
            this.HistoricalStreamSymbols_Receive?.Invoke(this, new DataEventArgs(topic, symbolInfo));
        }

        protected void OnStoreMessage_Receive(string topic, byte[] data)
        {
            this.EventMsg_Receive?.Invoke(this, new StorageProviderEventMessageEventArgs(topic, data));
        }
        #endregion

        #region Helper Functions
        protected static string[] FilterTopicItems(string[] topicItems)
        {
            // Drops null or empty items and trims slashes from both ends of the rest, e.g. ("a/",
            // "", "/b") becomes "a/b". An item made only of slashes becomes empty but is kept,
            // which yields "//".
            return topicItems.Where(x => !string.IsNullOrEmpty(x)).Select(x => x.Trim(new char[] { '/' })).ToArray<string>();
        }

        protected string CreateTopic(params string[] topicItems)
        {
            return string.Join<string>("/", FilterTopicItems(topicItems));
        }
        #endregion
    }
}
