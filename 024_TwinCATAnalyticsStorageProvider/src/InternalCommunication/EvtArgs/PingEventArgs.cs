/*
 * Response-style event data holding a single ping flag supplied by the creator.
 */
namespace TwinCAT.Analytics.StorageProvider.InternalCommunication.EvtArgs
{
    public class PingEventArgs : ASPInternalComm_EventArgs
    {
       
        public PingEventArgs(bool ping) : base(isRequest: false)
        {
            this.Ping = ping;
        }

        public bool Ping { get; set; }
    }
}
