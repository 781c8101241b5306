/*
 * Endpoint that listens for messages under its client topic and reports them through DataReceived.
 * It can also ping that client, and it can clear every retained message below the client topic.
 * The clearing runs on a separate short-lived client. That client subscribes to everything under
 * the topic, collects the topic names that arrive within two seconds, and then overwrites each one
 * with an empty retained payload.
 */
using System;
using System.Collections.Concurrent;

using TwinCAT.Analytics.StorageProvider.InternalCommunication.InternalMQTTBroker.MqttComm.Helper;
using TwinCAT.IoT.Communication.Client;
using TwinCAT.IoT.Communication;
using TwinCAT.Analytics.StorageProvider.Logger;

namespace TwinCAT.Analytics.StorageProvider.InternalCommunication.InternalMQTTBroker.MqttComm.Clients
{
    public class AlySPInternal_ControllerEndpoint : AlySPInternal_ClientEndpoint
    {
        /// <summary>
        /// Raised by OnDataReceived; derived endpoints use the same event for their own data types.
        /// </summary>
        public event EventHandler<AlySPSlaveDataEventArgs> DataReceived;

        /// <summary>
        /// Filled by the receive handler while cleanTopics is listening. It is an instance field,
        /// so each cleanTopics run clears what an earlier run collected.
        /// </summary>
        private ConcurrentQueue<string> cleanTopicList = new ConcurrentQueue<string>();
        public AlySPInternal_ControllerEndpoint(string clientIdentification) : base(clientIdentification)
        {
        }

        protected void OnDataReceived(string topic, AlySPSlaveDataEventArgs.SlaveDataType type, byte[] data)
        {
            this.DataReceived?.Invoke(this, new AlySPSlaveDataEventArgs(topic, type, data));
        }

        /// <summary>
        /// Does not call the base method, which adds nothing anyway. The "+" matches one level
        /// below the message path.
        /// </summary>
        public override int AddEndpointNotifications()
        {
            string[] topics = new string[]
            {
                this.CreateClientTopic(Service_Msg, "+"),
            };
            return this.AddNotification(topics);
        }

        protected override void OnBytesReceived(string notification, byte[] data)
        {
            base.OnBytesReceived(notification, data);
            string notify = notification;

            // Prefix test, so a message under any subtopic of the message path is reported as
            // ReceivedSlaveMessage.
            if (notify.StartsWith(this.CreateClientTopic(Service_Msg)))
            {
                this.OnDataReceived(notification, AlySPSlaveDataEventArgs.SlaveDataType.ReceivedSlaveMessage, data);
                return;
            }
        }

        /// <summary>
        /// Pings only this client, on its own ping subtopic, instead of the main-topic ping used by
        /// the master channel.
        /// </summary>
        public int SendClientSpecificPing(bool ping)
        {
            return SendPingTo(CreateClientTopic(Service_Ping), ping);
        }

        /// <summary>
        /// Blocks the caller until the cleanup task ends, at least the two-second collection
        /// window. A failure surfaces from Wait and is logged here rather than thrown.
        /// </summary>
        public void CleanClientMainConnection()
        {
            try
            {
                this.cleanTopics(ClientMainTopic).Wait();
            }
            catch (Exception ex)
            {
                ASP_Logging.LogStorageDebug("Error cleaning internal storage Topics: " + ex.Message + ".");
            }
        }

        /// <summary>
        /// Runs on the thread pool and returns the task. For example, with 50 retained topics
        /// found, the task takes about 2 s of listening plus 50 × 20 ms, roughly 3 s in all.
        /// </summary>
        protected System.Threading.Tasks.Task cleanTopics(string topic)
        {
            return System.Threading.Tasks.Task.Run(() =>
            {
                try
                {
                    using (TcIoTClient cleanCom = new TcIoTClient())
                    {
                        // A new instance from the current communication, so the subscription to
                        // the whole subtree does not touch this endpoint's own subscriptions.
                        cleanCom.Init(this.Communication.CreateInstance());
                        cleanCom.Bytes_Receive += CleanCom_Bytes_Receive;
                        // Cleared before subscribing, so only topics delivered during this run are
                        // cleared.
                        cleanTopicList.Clear();
                        cleanCom.AddNotification(topic + "/#");
                        // The collection window: only topics that arrive within these two seconds
                        // are recorded.
                        System.Threading.Thread.Sleep(2 * 1000);
                        // Unsubscribed before publishing, so the empty messages sent next are not
                        // collected back into the queue.
                        cleanCom.DeleteNotification(topic + "/#");
                        foreach (var tp in cleanTopicList)
                        {
                            // An empty payload with the retain flag replaces what was retained on
                            // each topic.
                            cleanCom.SendData(tp, new byte[0], true);
                            System.Threading.Thread.Sleep(20);
                        }
                        cleanCom.Bytes_Receive -= CleanCom_Bytes_Receive;
                        // The communication instance created for this client is disposed
                        // explicitly, before the using block disposes the client itself.
                        cleanCom.Communication.Dispose();
                    }
                }
                catch (Exception)
                {
                    throw;
                }
            });
        }

        /// <summary>
        /// Runs on the receive callback, which is why the list is a ConcurrentQueue.
        /// </summary>
        private void CleanCom_Bytes_Receive(object sender, TcIoTBytesEventArgs e)
        {
            this.cleanTopicList.Enqueue(e.Notification);
        }
    }
}
