/*
 * Event-argument types for notifications. The raw-bytes and stream-status types pass the sender
 * name and payload bytes to their base. The status type parses its payload into a status object on
 * first read and caches it. The binary and JSON stream types carry the matching stream client.
 */
using Newtonsoft.Json;
using TwinCAT.IoT.Communication.Client;
using TwinCAT.IoT.Communication.PayLoad;

namespace TwinCAT.IoT.Communication
{
    /// <summary>
    /// Event args for raw byte array
    /// </summary>
    public class TcIoTBytesEventArgs : TcIoTNotificationEventArgs
    {
        public TcIoTBytesEventArgs(string sender, byte[] data) 
            : base(sender, data)
        { }
    }

    /// <summary>
    /// Event args for stream status
    /// </summary>
    public class TcIoTStreamStatusEventArgs : TcIoTNotificationEventArgs
    {
        /// <summary>
        /// Cached parse result, which stays null until a parse succeeds.
        /// </summary>
        private TcIoTStream_Status status = null;
        public TcIoTStreamStatusEventArgs(string sender, byte[] data) 
            : base(sender, data)
        { }

        public TcIoTStream_Status Status
        {
            get
            {
                // A parse is tried only when nothing is cached and the event carries data.
                if((status == null) && !this.EmptyData)
                {
                    // A failed parse is swallowed and leaves status null, so the next read tries
                    // again.
                    try
                    {
                        status = new TcIoTStream_Status(Data);
                    }
                    catch { }
                }
                // Null means the payload was empty or could not be parsed.
                return status;
            }
        }
    }

    /// <summary>
    /// Event args for binary stream client
    /// </summary>
    public class TcIoTBinStreamEventArgs : TcIoTStreamEventArgs<TcIoTBinaryStreamClient>
    {
        public TcIoTBinStreamEventArgs(string sender, TcIoTBinaryStreamClient client) 
            : base(sender, client)
        { }
    }

    /// <summary>
    /// Event args for JSON stream client
    /// </summary>
    public class TcIoTJsonStreamEventArgs : TcIoTStreamEventArgs<TcIoTJsonStreamClient>
    {
        public TcIoTJsonStreamEventArgs(string sender, TcIoTJsonStreamClient client) 
            : base(sender, client)
        { }
    }
}
