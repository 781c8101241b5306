/*
 * Clears retained messages under the instance's work topic from the broker. Execute opens a
 * short-lived client, subscribes to the work topic with a multi-level wildcard, and for two
 * seconds collects the Sender value of every message delivered. The receive handler appends to a
 * shared list, which Execute walks after unsubscribing, publishing an empty payload to each
 * collected topic.
 */
using System;
using System.Threading.Tasks;
using TwinCAT.Analytics.StorageProvider.Communication;
using TwinCAT.Analytics.StorageProvider.Communication.Client;
using TwinCAT.Analytics.StorageProvider.Communication.Server;
using TwinCAT.Analytics.StorageProvider.Logger;

namespace TwinCAT.Analytics.StorageProvider.Server.Services.Function
{
    internal class CleanupExternalBrokerService
    {
        TcIoTClientBase IotCleanClient;
        /// <summary>
        /// Filled by the receive handler from the client's callback and read by Execute once the
        /// collection window has closed.
        /// </summary>
        System.Collections.Generic.List<string> cleanTopicList = new System.Collections.Generic.List<string>();

        internal CleanupExternalBrokerService(ITcAlyStorageProviderInstanceServer instanceServer)
        {
            ParentInstanceServer = instanceServer;
        }

        private ITcAlyStorageProviderInstanceServer ParentInstanceServer { get; }

        public Task Execute()
        {
            return Task.Run(() =>
            {
                try
                {
                    using (IotCleanClient = new TcIoTClientBase(ParentInstanceServer.ClientFactory.CreateTcIoTClientInstance()))
                    {
                        IotCleanClient.Init(ParentInstanceServer.Communication, $"CleanupExternalBrokerService");
                        IotCleanClient.Bytes_Receive += IotCleanClient_Bytes_Receive;
                        IotCleanClient.AddNotification($"{ParentInstanceServer.WorkTopic}/#");
                        // This fixed wait is the only window for retained messages to arrive; any
                        // delivered later are not cleaned.
                        System.Threading.Thread.Sleep(2000);
                        IotCleanClient.DeleteNotification($"{ParentInstanceServer.WorkTopic}/#");
                        // cleanup retain messages on broker
                        foreach (string topic in cleanTopicList)
                        {
                            IotCleanClient.SendData(topic, new byte[] { }, true);
                            // Paces the sends 20 ms apart, so a list of 100 topics takes at least
                            // two seconds.
                            System.Threading.Thread.Sleep(20);
                        }
                        IotCleanClient.Bytes_Receive -= IotCleanClient_Bytes_Receive;
                    }
                }
                catch (Exception e)
                {
                    ASP_Logging.LogServerError($"Cleanup Service: {e.Message}", e.StackTrace);
                }
            });
        }

        private void IotCleanClient_Bytes_Receive(object sender, DataEventArgs e)
        {
            cleanTopicList.Add(e.Sender);
        }
    }
}
