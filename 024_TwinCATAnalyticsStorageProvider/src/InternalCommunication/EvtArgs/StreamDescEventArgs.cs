/*
 * Event data for a stream device description. The request form holds only a stream id, which
 * defaults to -1, and the response form adds the device descriptor.
 */
using TwinCAT.IoT.Definition;

namespace TwinCAT.Analytics.StorageProvider.InternalCommunication.EvtArgs
{
    public class StreamDescEventArgs : ASPInternalComm_EventArgs
    {
        public StreamDescEventArgs(long streamID = -1L) : base(isRequest: true)
        {
            this.StreamID = streamID;
        }

        public StreamDescEventArgs(long streamID, ITcIoTDevice_Desc deviceDesc) : base(isRequest: false)
        {
            this.StreamID = streamID;
            this.DeviceDesc = deviceDesc;
        }

        public long StreamID { get; set; }

        public ITcIoTDevice_Desc DeviceDesc { get; set; }
    }
}
