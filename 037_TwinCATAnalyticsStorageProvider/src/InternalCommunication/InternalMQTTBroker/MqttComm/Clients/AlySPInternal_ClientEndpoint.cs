/*
 * Gives each endpoint its own client topic under the shared main topic and builds service topics
 * beneath it. Subscription setup is routed into the virtual AddEndpointNotifications, which
 * subclasses override and which adds nothing here.
 */
using TwinCAT.IoT.Communication.Client;

namespace TwinCAT.Analytics.StorageProvider.InternalCommunication.InternalMQTTBroker.MqttComm.Clients
{
    public class AlySPInternal_ClientEndpoint : AlySPInternal_ChannelBase
    {
        public string ClientMainTopic;

        private string ClientIdentification;
        public AlySPInternal_ClientEndpoint(string clientIdentification) : base()
        {
            this.ClientIdentification = clientIdentification;
            // Fixed at construction from the main topic and the identification; every
            // CreateClientTopic result starts with it.
            this.ClientMainTopic = CreateTopic(this.MainTopic, this.ClientIdentification);
        }

        protected override void AddNotifications()
        {
            this.AddEndpointNotifications();
        }
        /// <summary>
        /// Returns 0 with no subscriptions; derived endpoints override it with their own topic
        /// lists.
        /// </summary>
        public virtual int AddEndpointNotifications()
        {
            return 0;
        }

        /// <summary>
        /// For example, CreateClientTopic("/Services/Cleanup", key, "/Desc") becomes the array
        /// [ClientMainTopic, "/Services/Cleanup", key, "/Desc"], which is joined by CreateTopic.
        /// </summary>
        protected string CreateClientTopic(params string[] serviceTopics)
        {
            string[] newArr = new string[1 + serviceTopics.Length];
            newArr[0] = ClientMainTopic;
            // Copies the caller's parts into slots 1 onward, after the client topic in slot 0.
            new System.ReadOnlySpan<string>(serviceTopics).CopyTo(new System.Span<string>(newArr)[1..]);
            return CreateTopic(newArr);
        }
    }
}
