/*
 * This MQTT client builds the shared main topic from two fixed segments and turns payloads into
 * DataReceived events through OnDataReceived. It can also send ping payloads and clear the
 * retained messages below a topic. cleanTopics runs on a worker task and opens a second client on
 * a new communication instance created from this client's own. It subscribes with a multi-level
 * wildcard, waits two seconds while the receive handler queues each topic that arrives,
 * unsubscribes, and then publishes an empty payload to every queued topic. The queue is an
 * instance field shared between the handler and that loop.
 */
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;

using TwinCAT.IoT;
using TwinCAT.IoT.Communication;
using TwinCAT.IoT.Communication.Client;
using TwinCAT.Analytics.StorageProvider.InternalCommunication.InternalMQTTBroker.MqttComm.Payload.Descriptions;

namespace TwinCAT.Analytics.StorageProvider.InternalMQTTBroker.MqttComm
{
    public class AlySPInternalMaster : TcIoTClient
    {
        #region Fields
        //services topics
        protected string Service_Ping = "/Ping";

        /// <summary>
        /// Holds the topics of the messages delivered during a clean pass. It is cleared at the
        /// start of each pass and read after the listening window. It is a concurrent queue because
        /// the receive handler enqueues into it while another thread may be reading it.
        /// </summary>
        private ConcurrentQueue<string> cleanTopicList = new ConcurrentQueue<string>();

        #endregion Fields
        #region Constructor
        /// <summary>
        /// Create new instance of AlySPInternalMaster connected to a Mqtt Broker
        /// </summary>
        public AlySPInternalMaster(TcIoTCommunication com) : base()
        {
            // Every storage topic in the derived classes, and the background ping topic, are built
            // below this main topic.
            MainTopic = CreateTopic(new string[] { "TcAnalyticsStorageProvider", "StorageCommunication" });

            base.Init(com);
        }
        #endregion Constructor

        #region Delegates
        public event EventHandler<AlySPStorageSlaveDataEventArgs> DataReceived;
        #endregion Delegates

        #region Methods
        #region Communication

        protected void OnDataReceived(string topic, AlySPStorageSlaveDataEventArgs.SlaveData_Type type, byte[] data)
        {
            DataReceived?.Invoke(this, new AlySPStorageSlaveDataEventArgs(topic, type, data));
        }

        #region Ping
        public int SendPing(AlySPPing_InternalDesc pingDesc)
        {
            // This ping goes to MainTopic plus "/Ping", not to a storage-specific topic, so every
            // client subscribed to that topic receives it.
            return this.SendData(CreateTopic(new string[] { MainTopic, Service_Ping }), pingDesc.RawData);
        }
        #endregion Ping

        #region Clean
        /// <summary>
        /// Removes old retained messages from the broker.
        /// </summary>
        protected Task cleanTopics(string topic)
        {
            return Task.Run(() =>
            {
                try
                {
                    using (var cleanCom = new TcIoTClient())
                    {
                        cleanCom.Init(base.Communication.CreateInstance());

                        cleanCom.Bytes_Receive += CleanCom_Bytes_Receive;

                        cleanTopicList.Clear();

                        // The "/#" wildcard matches the topic and all of its subtopics, so the
                        // broker delivers each retained message stored anywhere beneath it.
                        cleanCom.AddNotification(topic + "/#");

                        // This fixed two-second window lets the retained messages arrive. Topics
                        // delivered after it ends are not in the list and are not cleared.
                        System.Threading.Thread.Sleep(2000);

                        cleanCom.DeleteNotification(new string[] { topic + "/#" });

                        foreach (string _topic in cleanTopicList)
                        {
                            // An empty payload is sent with the flag set to true, the same flag
                            // the retained status publishes use. In MQTT, an empty retained
                            // payload removes the retained message on that topic.
                            cleanCom.SendData(_topic, new byte[0], true);
                            // This short pause spaces the deletions, adding 20 ms for each topic
                            // found.
                            System.Threading.Thread.Sleep(20);
                        }


                        // The handler is detached before disposal so that it no longer adds to the
                        // shared queue.
                        cleanCom.Bytes_Receive -= CleanCom_Bytes_Receive;

                        ((IDisposable)cleanCom.Communication).Dispose();
                    }
                }
                catch (Exception)
                {
                    // Rethrowing faults the task, so the exception reaches whoever waits on it.
                    // CleanStorageConnection waits on the task and logs the failure.
                    throw;
                }
            });
        }

        private void CleanCom_Bytes_Receive(object sender, TcIoTBytesEventArgs e)
        {
            // Only the topic name is kept, because the clean loop needs just the topic to
            // overwrite each retained message.
            cleanTopicList.Enqueue(e.Notification);
        }
        #endregion Clean

        #endregion Communication
        #endregion Methods
    }
}
