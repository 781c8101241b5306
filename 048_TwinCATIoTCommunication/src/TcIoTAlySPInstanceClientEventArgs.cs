/*
 * Event arguments pairing a notification key with an instance client. A null client sets
 * EmptyData, which TcIoTAlySPHistoricalStreamProvider treats as removal.
 */
using System;
using TwinCAT.IoT.Communication.Client;

namespace TwinCAT.IoT.Communication
{
    public class TcIoTAlySPInstanceClientEventArgs : EventArgs
    {
        public TcIoTAlySPInstanceClientEventArgs(string sender, TcIoTAlySPInstanceClient client) 
        {
            this.Notification = sender;
            EmptyData = client == null;
            Client = client;
        }

        public string Notification { get; }

        public bool EmptyData { get; }

        public TcIoTAlySPInstanceClient Client { get; }
    }
}
