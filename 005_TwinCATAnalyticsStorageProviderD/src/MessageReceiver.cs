/*
 * Turns MQTTnet's message-received callback into a call to the abstract ReceivedMessage. The
 * nested handler runs each incoming message on the thread pool and raises an event. Its event args
 * build a TcIoTServerMessage from the client id, topic and payload. The outer class forwards that
 * message to ReceivedMessage, so subclasses implement only that method.
 */
namespace TwinCAT.Analytics.StorageProvider.Distributor
{
    using MQTTnet;
    using MQTTnet.Client.Receiving;

    using System;
    using System.Threading.Tasks;

    public abstract class MessageReceiver
    {

        internal MessageReceiveHandler Handler;

        public MessageReceiver()
        {
            Handler = new MessageReceiveHandler();
            // Subscribing in the constructor means a subclass forwards messages as soon as its
            // Handler is attached to a client.
            Handler.MessageReceived += new(Handler_MessageReceived);
        }

        private void Handler_MessageReceived(object? sender, MesssageReceivedEventArgs e)
        {
            this.ReceivedMessage(e.Message);
        }

        public abstract void ReceivedMessage(TcIoTServerMessage msg);

        internal class MessageReceiveHandler : IMqttApplicationMessageReceivedHandler
        {

            public event EventHandler<MesssageReceivedEventArgs>? MessageReceived;

            public Task HandleApplicationMessageReceivedAsync(MqttApplicationMessageReceivedEventArgs eventArgs)
            {
                // Task.Run moves the event, and so ReceivedMessage, onto a thread-pool thread; the
                // returned task finishes when the handlers return.
                return Task.Run(() => { this.OnHandleApplicationMessageReceived(eventArgs); });
            }

            protected void OnHandleApplicationMessageReceived(MqttApplicationMessageReceivedEventArgs eventArgs)
            {
                this.MessageReceived?.Invoke(this, new(eventArgs));
            }

        }

    }

    public class MesssageReceivedEventArgs : EventArgs
    {
        internal MesssageReceivedEventArgs(MqttApplicationMessageReceivedEventArgs args)
        {
            this.Message = new(args.ClientId, args.ApplicationMessage.Topic, args.ApplicationMessage.Payload);
        }

        public TcIoTServerMessage Message { get; }

    }

}
