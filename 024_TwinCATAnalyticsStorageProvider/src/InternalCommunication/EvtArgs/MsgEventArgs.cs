/*
 * Response-style event data carrying one message command. ClientBase.OnMsgReceived creates one for
 * each received command.
 */
using TwinCAT.Analytics.StorageProvider.Payload.Cmd;

namespace TwinCAT.Analytics.StorageProvider.InternalCommunication.EvtArgs
{
    public class MsgEventArgs : ASPInternalComm_EventArgs
    {
        public MsgEventArgs(TcIoTAlySPMessages_Cmd cmd) : base(isRequest: false)
        {
            this.Cmd = cmd;
        }

        public TcIoTAlySPMessages_Cmd Cmd { get; set; }
    }
}
