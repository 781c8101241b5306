using Newtonsoft.Json;
using System;
using System.Data;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using TwinCAT.IoT.Communication.PayLoad;
using TwinCAT.IoT.Communication.Stream;

namespace TwinCAT.IoT.Communication.Client
{
    /// <summary>
    /// Json Client. You have to subscribe to the Events to receive data.
    /// </summary>
    public class TcIoTJsonStreamThinClient : TcIoTStreamThinClient
    {
        protected TcIoTJsonStream_Data _JsonStreamData;
        private byte[] _SymbolData;
        private bool receivedSymbols;
        Guid JsonSymbolHash = Guid.Empty;

        /// <summary>
        /// Create a new TcIoTJsonStreamThinClient instance. 
        /// </summary>
        public TcIoTJsonStreamThinClient()
        {
        }

        /// <summary>
        /// Occurs when a Json is received.
        /// </summary>
        public event EventHandler<TcIoTJsonEventArgs> Json_Receive;

        /// <summary>
        /// Occurs when Json-Data is received.
        /// </summary>
        public event EventHandler<TcIoTJsonDataEventArgs> Data_Json_Receive;

        /// <summary>
        /// the stream-type.
        /// </summary>
        public override StreamType Type
        {
            get
            {
                return StreamType.Json;
            }
        }

        /// <summary>
        /// The receiver needs to know, the structure of the incoming json-data.
        /// Set byte-array with symbol-informations.
        /// </summary>
        public byte[] SymbolData
        {
            get
            {
                return _SymbolData;
            }
            set
            {
                // Compares references only. Assigning the same array again does not parse the
                // symbols again.
                if (_SymbolData != value)
                {
                    _SymbolData = value;
                    if (SymbolData != null)
                    {
                        InitSymbols(SymbolData);
                    }
                }
            }
        }

        /// <summary>
        /// Subscription-Topic-Extension for the symbol-informations.
        /// </summary>
        protected override string SymbolTopicExtension
        {
            get
            {
                return "Json/Tx/Symbols";
            }
        }

        /// <summary>
        /// Subscription-Topic-Extension for the json-data.
        /// </summary>
        protected override string DataTopicExtension
        {
            get
            {
                return "Json/Tx/Data";
            }
        }

        /// <summary>
        /// Initialize with symbol-data
        /// </summary>
        private void InitSymbols(byte[] payloadForSymbols)
        {
            try
            {
                // Replaces the current data proxy with one built from the symbol bytes. If the
                // bytes cannot be read, the exception is swallowed and the previous symbol info is
                // kept.
                _JsonStreamData = new TcIoTJsonStream_Data(payloadForSymbols, default(TcIoTSymbolStream));
                // read all symbol-information of the entire stream
                SetSymbolInfo(_JsonStreamData.CreateSymbols().GetRawBuffer());
            }
            catch (Exception)
            {
                // ignore not readable.
            }
        }

        /// <summary>
        /// Sends json to subject.
        /// </summary>
        public Int32 SendStreamData(
            string json
        )
        {
            // On .NET 8, Encoding.Default is UTF-8, so the JSON goes out as UTF-8 bytes.
            return SendStreamData(Encoding.Default.GetBytes(json));
        }

        /// <summary>
        /// Sends json to subject asynchronious.
        /// You can await this method.
        /// </summary>
        public Task<Int32> SendStreamDataAsync(
            string json
        )
        {
            return SendStreamDataAsync(Encoding.Default.GetBytes(json));
        }

        /// <summary>
        /// Interprets received bytes for this specific commmunication
        /// and invokes events.
        /// </summary>
        protected override void OnBytesReceived(string notification, byte[] data)
        {
            base.OnBytesReceived(notification, data);

            // Matches on the topic suffix. The data topic is checked before the symbol topic.
            if (notification.EndsWith(this.DataTopicExtension))
            {
                TcIoTJsonDataEventArgs args;

                // After symbols were published or set, data is decoded with that stored
                // layout.
                if (receivedSymbols)
                {
                    args = new TcIoTJsonDataEventArgs(notification, data, _SymbolInfo.SymbolStream);
                }
                else
                {
                    // No symbol stream is passed yet, so the layout has to come from the data
                    // stream itself.
                    args = new TcIoTJsonDataEventArgs(notification, data, null);
                    // if symbols never received or hash has changed, take the symbol information from the data itself
                    if (!receivedSymbols && (JsonSymbolHash != args.Stream.Hash))
                    {
                        JsonSymbolHash = args.Stream.Hash;

                        Byte[] symbolbuffer = args.Stream.CreateSymbols().GetRawBuffer();
                        RecievedSymbolInfo(notification, symbolbuffer);
                        // symbols taken from the data do not count as published symbols
                        receivedSymbols = false;
                    }
                }

                // Events fire for every data message, whichever layout source was used.
                OnData_Json_Received(args);
            }
            else if (notification.EndsWith(this.SymbolTopicExtension))
            {
                // Set before handling, so data that follows uses the published symbols instead of
                // symbols taken from the data.
                receivedSymbols = true;
                RecievedSymbolInfo(notification, data);
            }
        }

        /// <summary>
        /// Interprets the received symbol-informations and
        /// changes the current context to the related symbol-informations.
        /// </summary>
        protected override void RecievedSymbolInfo(string notification, byte[] data)
        {
            // Every path that takes in symbol info marks the symbols as received; the data path
            // clears the mark again so the hash check keeps running.
            receivedSymbols = true;
            base.RecievedSymbolInfo(notification, data);
        }

        /// <summary>
        /// Invokes Json_Receive-Event.
        /// </summary>
        protected virtual void OnData_Json_Received(TcIoTJsonDataEventArgs ev)
        {
            // Order is Json_Receive, then Data_Json_Receive, then the base handling, all with the
            // same args.
            Json_Receive?.Invoke(this, ev);
            Data_Json_Receive?.Invoke(this, ev);
            OnDataReceived(ev);
        }

        /// <summary>
        /// a string that represents this instance.
        /// </summary>
        public override string ToString()
        {
            return "[JSON] " + this.Topic;
        }

        protected override void Dispose(Boolean disposing)
        {
            if (disposing)
            {
                // Frees the data proxy and clears the field so it cannot be disposed twice.
                _JsonStreamData?.Dispose();
                _JsonStreamData = null;
            }

            base.Dispose(disposing);
        }
    }
}
