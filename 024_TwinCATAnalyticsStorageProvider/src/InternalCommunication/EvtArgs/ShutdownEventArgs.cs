/*
 * Response-style event data with an optional reason that stays null when omitted. ClientBase
 * raises it through ShutdownReceived.
 */
namespace TwinCAT.Analytics.StorageProvider.InternalCommunication.EvtArgs
{
    public class ShutdownEventArgs : ASPInternalComm_EventArgs
    {
        public ShutdownEventArgs(string reason = null) : base(isRequest: false)
        {
            this.Reason = reason;
        }

        public string Reason { get; set; }
    }
}
