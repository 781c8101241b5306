/*
 * Event data for stream symbol information. The request form holds only a stream id, which
 * defaults to -1, and the response form adds a raw symbol-info byte array stored by reference.
 */
using TwinCAT.IoT.Definition;

namespace TwinCAT.Analytics.StorageProvider.InternalCommunication.EvtArgs
{
    public class StreamSymbolInfoEventArgs : ASPInternalComm_EventArgs
    {
        public StreamSymbolInfoEventArgs(long streamID = -1L) : base(isRequest: true)
        {
            this.StreamID = streamID;
        }

        public StreamSymbolInfoEventArgs(long streamID, byte[] symbolInfo) : base(isRequest: false)
        {
            this.StreamID = streamID;
            this.SymbolInfo = symbolInfo;

        }


        public long StreamID { get; set; }

        public byte[] SymbolInfo { get; set; }
    }
}
