/*
 * Event arguments that announce a historical binary stream client under its notification. A null
 * client sets EmptyData, which TcIoTAlySPHistoricalStreamProvider treats as the stream being
 * removed.
 */
using System;
using TwinCAT.IoT.Communication.Client;

namespace TwinCAT.IoT.Communication
{
    public class TcIoTAlySPHistoricalBinStreamEventArgs : EventArgs
    {
        public TcIoTAlySPHistoricalBinStreamEventArgs(string sender, TcIoTAlySPHistoricalBinaryStreamClient client)
        {
            this.Notification = sender;
            EmptyData = client == null;
            Client = client;
        }

        public string Notification { get; }

        public bool EmptyData { get; }
    
        public TcIoTAlySPHistoricalBinaryStreamClient Client { get; }
    }

}
