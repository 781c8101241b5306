using System;
using System.Threading;
using TwinCAT.IoT.Communication.Client;
using TwinCAT.IoT.Communication.PayLoad;
using TwinCAT.IoT.Communication.Stream;

namespace TwinCAT.IoT.Communication.Client
{
    /// <summary>
    /// Json Client. You can subscribe to Events or poll the data.
    /// </summary>
    public class TcIoTJsonStreamClient : TcIoTJsonStreamThinClient
    {
        private readonly Object objJsonLock = new object();
        private AutoResetEvent waitEvtJson = new AutoResetEvent(false);

        /// <summary>
        ///  Create new TcIoTJsonStreamClient instance.
        /// </summary>
        public TcIoTJsonStreamClient()
        {
        }

        /// <summary>
        /// Is invoked when new Json Data arrived.
        /// </summary>
        public event EventHandler NewDataJson;

        /// <summary>
        /// Json-Data Proxy.
        /// </summary>
        public TcIoTJsonStream_Data JsonStreamData
        {
            get
            {
                // Blocks only until the first data has arrived, for at most Timeout. If nothing
                // arrives in time, the getter returns null. Once data exists it returns at once.
                if (_JsonStreamData == null)
                {
                    // wait for set when data received
                    _ = waitEvtJson.WaitOne(Timeout);
                }

                lock (objJsonLock)
                {
                    return _JsonStreamData;
                }
            }
        }

        /// <summary>
        /// invokes event for new Json-Data
        /// </summary>
        protected override void OnData_Json_Received(TcIoTJsonDataEventArgs ev)
        {
            // The lock keeps the getter from seeing Data between the dispose below and the new
            // assignment.
            lock (objJsonLock)
            {
                if (_JsonStreamData == null)
                {
                    _JsonStreamData = new TcIoTJsonStream_Data();
                }
                else
                {
                    _JsonStreamData.Data?.Dispose();
                }

                // Stores a copy so that the proxy owns its data apart from the event args. The
                // previous copy was disposed above.
                _JsonStreamData.Data = (TcIoTJsonStream)ev.Stream.Data.Copy();
            }

            base.OnData_Json_Received(ev);

            // Raised outside the lock and after the base events, so handlers can read
            // JsonStreamData without blocking.
            NewDataJson?.Invoke(this, EventArgs.Empty);
            // Wakes one getter that is still waiting for the first data.
            _ = waitEvtJson.Set();
        }
    }
}
