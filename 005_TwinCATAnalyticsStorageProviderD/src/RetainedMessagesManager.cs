/*
 * Gives each instance its own MQTTnet retained-messages manager, created in the constructor,
 * through a nested partial class implementing IMqttRetainedMessagesManager.
 */
namespace TwinCAT.Analytics.StorageProvider.Distributor
{
    using MQTTnet;
    using MQTTnet.Server;

    public abstract partial class RetainedMessagesManager
    {

        internal MqttRetainedMessagesManager Manager;

        public RetainedMessagesManager()
        {
            this.Manager = new MqttRetainedMessagesManager();
        }

        internal partial class MqttRetainedMessagesManager : IMqttRetainedMessagesManager
        {
        }

    }
}
