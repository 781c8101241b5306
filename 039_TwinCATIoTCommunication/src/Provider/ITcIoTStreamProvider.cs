using System;
using TwinCAT.IoT.Communication.Client;
using TwinCAT.IoT.Definition;

namespace TwinCAT.IoT.Communication.Provider
{

    /// <summary>
    /// Provider that creates stream clients and raises Stream_Receive for each stream it finds.
    /// </summary>
    public interface ITcIoTStreamProvider<TStreamClient> : IDisposable
       where TStreamClient : TcIoTStreamClient
    {
        /// <summary>
        /// Determines how often the data notification may iterate over the main topic to find matching notifications.
        /// </summary>
        int MainTopicIterations { get; set; }

        /// <summary>
        /// Flags passed to the clients it creates, for example AddDataNotification.
        /// </summary>
        IotClientFlags Flags { get; set; }

        event EventHandler<ITcIoTStreamEventArgs<TStreamClient>> Stream_Receive;

        void Init(ITcIoTCommunication communication);
    }
}
