/*
 * Response-style event data wrapping a raw byte payload, stored by reference without copying.
 */
namespace TwinCAT.Analytics.StorageProvider.InternalCommunication.EvtArgs
{
    public class InfoEventArgs : ASPInternalComm_EventArgs
    {
        public InfoEventArgs(byte[] data) : base(isRequest: false)
        {
            this.Data = data;
        }

        public byte[] Data { get; set; }
    }
}
