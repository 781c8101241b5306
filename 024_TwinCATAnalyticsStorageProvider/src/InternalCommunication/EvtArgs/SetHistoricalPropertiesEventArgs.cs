/*
 * Response-style event data wrapping one set-historical-properties command.
 */
using TwinCAT.Analytics.StorageProvider.Payload.Cmd;

namespace TwinCAT.Analytics.StorageProvider.InternalCommunication.EvtArgs
{
    public class SetHistoricalPropertiesEventArgs : ASPInternalComm_EventArgs
    {
        /// <summary>
        /// No null check is made on the command.
        /// </summary>
        public SetHistoricalPropertiesEventArgs(TcIoTAlySPSetHistoricalProperties_Cmd cmd) : base(isRequest: false)
        {
            this.Cmd = cmd;
        }

        public TcIoTAlySPSetHistoricalProperties_Cmd Cmd { get; set; }
    }
}
