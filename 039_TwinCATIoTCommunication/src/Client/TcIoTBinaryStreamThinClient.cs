/*
 * Specialises the stream thin client for binary streams by supplying the Bin/Tx topic suffixes and
 * routing incoming byte notifications. Every received payload goes to the base handler first and
 * is then classified. A notification ending in the data suffix that equals this client's data
 * topic, ignoring case, raises the generic data callback and Data_Bin_Receive. One ending in the
 * symbols suffix that matches the symbol topic is handed to the symbol-info handling.
 */
using Newtonsoft.Json;
using System;
using System.Threading.Tasks;
using TwinCAT.IoT.Communication.PayLoad;
using TwinCAT.IoT.Definition;

namespace TwinCAT.IoT.Communication.Client
{
    public class TcIoTBinaryStreamThinClient : TcIoTStreamThinClient, Definition.ITcIoTBinaryStreamThinAsyncClient
    {
        public TcIoTBinaryStreamThinClient()
            : base()
        {
        }

        #region Interface

        public override StreamType Type => StreamType.Bin;

        protected override string SymbolTopicExtension => "Bin/Tx/Symbols";

        protected override string DataTopicExtension => "Bin/Tx/Data";

        public event EventHandler<TcIoTBinaryDataEventArgs> Data_Bin_Receive;

        #region Stream

        /// <summary>
        /// A null data object is sent as an empty byte array rather than rejected; the async
        /// overload does the same.
        /// </summary>
        public int SendStreamData(TcIoTBinaryStream_Data data) => SendStreamData(data?.RawData ?? new byte[0]);

        public Task<int> SendStreamDataAsync(TcIoTBinaryStream_Data data) => SendStreamDataAsync(data?.RawData ?? new byte[0]);

        #endregion Stream

        #region StreamSymbol

        public ITcIoTStream_Symbols CreateIoTStreamSymbols(byte[] data) => new TcIoTStream_Symbols(data);

        #endregion StreamSymbol

        #endregion Interface

        protected override void OnBytesReceived(string notification, byte[] data)
        {
            base.OnBytesReceived(notification, data);
            OnIoTBinaryStreamClient_Bytes_Receive(notification, data);
        }

        protected virtual void OnIoTBinaryStreamClient_Bytes_Receive(string notification, byte[] data) => OnIoTBinaryStreamClient_Bytes_Receive(DataTopic, SymbolTopic, notification, data);

        /// <summary>
        /// Null compare topics fall back to this client's own topics. The EndsWith suffix test is
        /// case-sensitive while the full-topic comparison ignores case, so a notification must use
        /// the exact suffix casing to be routed at all.
        /// </summary>
        protected virtual void OnIoTBinaryStreamClient_Bytes_Receive(string compareTopicData, string compareTopicSymbols, string notification, byte[] data)
        {
            if (compareTopicSymbols == null) compareTopicSymbols = SymbolTopic;
            if (compareTopicData == null) compareTopicData = DataTopic;
            if (notification.EndsWith(DataTopicExtension))
            {
                if (String.Compare(compareTopicData, notification, true) == 0)
                {
                    OnData_Bin_Receive(new TcIoTBinaryDataEventArgs(notification, data));
                }
            }
            else if (notification.EndsWith(SymbolTopicExtension))
            {
                if (String.Compare(compareTopicSymbols, notification, true) == 0)
                {
                    RecievedSymbolInfo(notification, data);
                }
            }
        }

        /// <summary>
        /// The base data path runs before subscribers of Data_Bin_Receive see the arguments.
        /// </summary>
        protected virtual void OnData_Bin_Receive(TcIoTBinaryDataEventArgs args)
        {
            OnDataReceived(args);
            Data_Bin_Receive?.Invoke(this, args);
        }

        public override string ToString() => Topic;
    }
}
