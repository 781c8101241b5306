/*
 * Publishes every stored data stream that has records as a historical binary stream over the
 * instance server's communication. Start subscribes to storage change events and connection
 * events, then connects a separate storage instance. For each FINISHED or UPDATED store, either a
 * new stream client is created and announced with device, stream and symbol descriptions, or the
 * existing client resends its stream description with the current record list. A DELETED store's
 * client gets an empty description and is removed. streamClientDic maps store keys to clients, and
 * Index numbers the topics; Reload empties the map, sets Index back to 1 and calls
 * ResetAllStoreChanges on the storage.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using TwinCAT.IoT;
using TwinCAT.IoT.Communication.Server;
using TwinCAT.IoT.Communication.Client;
using TwinCAT.IoT.Communication.PayLoad;

using TwinCAT.Analytics.StorageProvider.Storage;
using TwinCAT.Analytics.StorageProvider.Services.Helper;
using TwinCAT.Analytics.StorageProvider.Logger;

namespace TwinCAT.Analytics.StorageProvider.Services
{
	internal class ProvideHistoricalStreamsService : IProviderService
	{
        /// <summary>
        /// Maps store keys from s.Key(true) to the stream client, its index and its data store
        /// path. A key is added only after the stream and symbol descriptions were both sent with
        /// result 0.
        /// </summary>
        HistStreamList streamClientDic = new HistStreamList();
        /// <summary>
        /// Number used in the next new stream topic. It starts at 1, is replaced by the storage ID
        /// of an unregistered store whose ID is positive, and goes up by one after each successful
        /// registration.
        /// </summary>
        int Index = 1;

        internal ProvideHistoricalStreamsService(TcIoTAlySPInstanceServer instanceServer, IDataStorage storage)
        {
            this.InstanceServer = instanceServer;
            // The service works on its own instance from CreateNewInstance, not on the passed-in
            // storage, and connects it only in Start.
            Storage = (IDataStorage)storage.CreateNewInstance(true);
        }

        TcIoTAlySPInstanceServer InstanceServer { get; }
        IDataStorage Storage { get; }

        public void Start()
        {
            // The handlers are attached before Storage.Connect, so store changes raised while
            // connecting reach Storage_StoreChanges.
            InstanceServer.Communication.ConnectionEstablished += Communication_ConnectionEstablished;
            Storage.StoreChanges += Storage_StoreChanges;
            ASP_Logging.LogServerInfo("Start to provide historical streams.");
            Storage.Connect();
        }

        public void Stop()
        {
            Storage.StoreChanges -= Storage_StoreChanges;
            Storage.Disconnect();
            try
            {
                // Every client gets the same empty stream description that a deleted store gets.
                // Exceptions are swallowed, so the unsubscription and server disposal below still
                // run.
                foreach (var item in streamClientDic.Values)
                {
                    item.Client.SendStreamDescription(new byte[] { });
                }
                streamClientDic.Clear();
                Index = 1;
            }
            catch
            {
            }
            InstanceServer.Communication.ConnectionEstablished -= Communication_ConnectionEstablished;
            InstanceServer.Dispose();
            ASP_Logging.LogServerInfo("Provide historical streams stopped.");
        }

        public void Reload()
        {
            // Forgets all registered clients without sending them anything. This runs on every
            // established connection.
            try
            {
                streamClientDic.Clear();
            }
            catch
            {
            }
            finally
            {
                // Index is set in finally, so numbering restarts at 1 even if Clear throws.
                Index = 1;
            }
            // After this, each store that the storage reports again goes through the create
            // branch, because no key is registered anymore.
            Storage.ResetAllStoreChanges();
        }

        public void Reload(string path, string topic, string sysID, string layout)
        {
            // Picks a single stream to drop. It searches by topic if one is given, otherwise by
            // store path, otherwise by system ID together with layout text. Every comparison
            // ignores case, and only the first match is removed.
            HistStreamInfo item = null;

            if (!string.IsNullOrEmpty(topic))
            {
                item = streamClientDic.Values.FirstOrDefault(s => (string.Compare(s.Client.Topic, topic, true) == 0));
            }
            else if (!string.IsNullOrEmpty(path))
            {
                item = streamClientDic.Values.FirstOrDefault(s => (string.Compare(s.StorePath, path, true) == 0));
            }
            else
            {
                item = streamClientDic.Values.FirstOrDefault(s => (string.Compare(s.Client.Description.StreamSystemID, sysID, true) == 0)
                && (string.Compare(s.Client.Description.Layout.ToString(), layout, true) == 0));
            }

            if (item != null)
            {
                // Once the key is deleted, the next FINISHED or UPDATED event for this store takes
                // the create branch again and gets a new topic.
                streamClientDic.Delete(item.Key);
                Storage.ResetStoreChanges(item.StorePath);
            }
        }

        private void Communication_ConnectionEstablished(object sender, EventArgs e)
        {
            ASP_Logging.LogServerDebug($"TwinCAT Analytics StorageProvider: Provide HistoricalStreams => Connection Established");
            Reload();
        }

        private void Storage_StoreChanges(object sender, StoreChangesEventArgs e)
        {
            try
            {
                var s = e.StoreInfo;
                // The null-conditional checks make a missing StoreInfo skip both this block and
                // the DELETED block below.
                if (((s?.Status == StorageStatus.FINISHED) ||
                    (s?.Status == StorageStatus.UPDATED)))
                {
                    s.RecordID = -1;
                    var recordList = Storage.BrowseRecords(s);
                    // A store without records is not published, and a stream that is already
                    // registered keeps its last description.
                    if (recordList.Count > 0)
                    {
                        var reader = Storage.InitializeExistingStorage(s);
                        if (reader != null)
                        {
                            // The header supplies the layout GUID, cycle time and data size copied
                            // into the stream description. The symbol info decides later whether a
                            // new stream can be registered.
                            reader.GetHeader(out Guid layout, out uint cycleTime, out uint dataSize);
                            reader.GetSymInfo(out byte[] symInfoArr);
                            // A new store with a positive storage ID uses that ID as its topic
                            // number. For example, StorageID 7 gives Stream_7; after success Index
                            // becomes 8, so the next store without an ID gets Stream_8.
                            if ((s.StorageID > 0) && !streamClientDic.KeyExist(s.Key(true)))
                            {
                                Index = (int)s.StorageID;
                            }

                            // The same description, with the current record list, is used for both
                            // the new-stream path and the update path.
                            using (TcIoTAlySPHistoricalStream_Desc streamDesc = new TcIoTAlySPHistoricalStream_Desc())
                            {
                                streamDesc.Source = "TwinCAT Analytics Storage Provider";
                                streamDesc.StreamTopic = s.Topic;
                                streamDesc.StreamSystemID = s.SystemID;
                                streamDesc.StreamAlias = s.Alias;
                                streamDesc.Layout = layout;
                                streamDesc.DataSize = dataSize;
                                streamDesc.CycleTime = cycleTime;
                                streamDesc.Records = new List<RecordTimestamps>();
                                foreach (var item in recordList)
                                {
                                    streamDesc.Records.Add(new RecordTimestamps(item.Alias, (int)item.RecordID, item.StartTimestampTicks, item.EndTimestampTicks));
                                }

                                if (!streamClientDic.KeyExist(s.Key(true)))
                                {
                                    // With Index 3 the topic ends in /Historical/Stream_3, under
                                    // the provider GUID.
                                    string streamTopic = $"TcAnalyticsStorageProvider/{InstanceServer.ProviderGuid.ToString()}/Historical/Stream_{Index.ToString()}";
                                    TcIoTAlySPHistoricalBinaryStreamClient histStreamClient = new TcIoTAlySPHistoricalBinaryStreamClient(InstanceServer) { MainTopic = InstanceServer.MainTopic };
                                    histStreamClient.StreamTopic = streamTopic;
                                    histStreamClient.Init(InstanceServer.Communication);
                                    // result starts at 0, so a reader without location data skips
                                    // the device description and goes straight on to the stream
                                    // description.
                                    int result = 0;

                                    using (TcIoTDevice_Desc deviceDesc = new TcIoTDevice_Desc())
                                    {
                                        if (reader.GetLocation(out string address, out string longitude, out string latitude))
                                        {
                                            deviceDesc.Timestamp = DateTime.Now;
                                            deviceDesc.Online = true;
                                            deviceDesc.Location = new GeoData();
                                            deviceDesc.Location.Address = address;
                                            deviceDesc.Location.Longitude = longitude;
                                            deviceDesc.Location.Latitude = latitude;
                                            result = histStreamClient.SendDeviceDescription(deviceDesc);
                                        }
                                    }


                                    // The descriptions go out in a fixed order: device, then
                                    // stream, then symbol info. Each step runs only if the one
                                    // before it returned 0.
                                    if (result != 0)
                                    {
                                        ASP_Logging.LogServerError($"Send historical stream device description. Error Code: {result.ToString()}");
                                    }
                                    else
                                    {
                                        result = histStreamClient.SendStreamDescription(streamDesc);
                                        if (result != 0)
                                        {
                                            ASP_Logging.LogServerError($"Send historical stream description. Error Code: {result.ToString()}");
                                        }
                                        else if (symInfoArr != null && symInfoArr.Length > 0)
                                        {
                                            result = histStreamClient.SendStreamSymbolInfo(symInfoArr);
                                            if (result != 0)
                                            {
                                                ASP_Logging.LogServerError($"Send historical stream symbol info. Error Code: { result.ToString()}");
                                            }
                                            else
                                            {
                                                streamClientDic.Add(s.Key(true), Index, histStreamClient, s.DataStorePath);
                                                Index++;
                                            }
                                        }
                                        else
                                        {
                                            // Without symbol info the stream is not registered.
                                            // Setting result to 1 sends it into the failure
                                            // handling below, even though its stream description
                                            // has already been sent.
                                            result = 1;
                                        }
                                    }
                                    // On any failure the client is not added to streamClientDic,
                                    // and ResetStoreChanges is called for the store's data path.
                                    if (result != 0)
                                    {
                                        Storage.ResetStoreChanges(s.DataStorePath);
                                    }
                                }
                                else
                                {
                                    // For a known stream, only the description with the refreshed
                                    // record list is resent. If that fails, the connection is
                                    // re-established and Reload drops the stream by path, so its
                                    // next change creates it again.
                                    var result = streamClientDic[s.Key(true)].Client.SendStreamDescription(streamDesc);
                                    if (result != 0)
                                    {
                                        ASP_Logging.LogServerError($"Update historical stream description. Error Code: {result.ToString()}");
                                        streamClientDic[s.Key(true)].Client.Communication.ReConnect();
                                        Reload(s.DataStorePath, null, null, null);
                                    }
                                }
                            }
                        }
                    }
                }

                // This is checked apart from the publish branch, because DELETED is neither
                // FINISHED nor UPDATED. A store whose key is not registered is ignored.
                if ((s != null) && (s.Status == StorageStatus.DELETED))
                {
                    if (streamClientDic.KeyExist(s.Key(true)))
                    {
                        var histStreamClient = streamClientDic[s.Key(true)].Client;
                        // The empty description is sent before the client is disposed, and the
                        // entry is deleted last.
                        histStreamClient.SendStreamDescription(new byte[] { });
                        histStreamClient.Dispose();
                        streamClientDic.Delete(s.Key(true));
                    }
                }
            }
            catch (Exception ex)
            {
                // Every exception is logged here, so the event handler never throws back into the
                // storage that raised the event.
                ASP_Logging.LogServerError(ex.Message, ex.StackTrace);
            }
        }
    }
}
