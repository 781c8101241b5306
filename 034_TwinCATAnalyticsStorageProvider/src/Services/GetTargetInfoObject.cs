/*
 * Reads the symbol info and stream description of one target over MQTT, then raises
 * OnReadStreamData once: either when both have arrived or when a ten-second timer runs out.
 * GetStreamClient builds a binary stream client whose main topic is the target name, hooks its two
 * receive callbacks, initializes it on the broker's connection settings and starts the timer. Each
 * callback stores its value and calls CheckFinishedReading. Whichever of completion or timeout
 * first takes _lockObject sets _eventFired, raises the event and then disposes the timer and
 * client. After a timeout, listeners find one or both properties still null.
 */
using System;
using TwinCAT.Analytics.StorageProvider.Helper.Interfaces;
using TwinCAT.Analytics.StorageProvider.Payload.Cmd;
using TwinCAT.IoT.Communication.Client;
using TwinCAT.IoT.Definition;
using TwinCAT.IoT.MQTT;

namespace TwinCAT.Analytics.StorageProvider.Services
{
    internal class GetTargetInfoObject
    {
        TcIoTBinaryStreamClient _client;
        System.Threading.Timer _timeoutTimer;
        /// <summary>
        /// Guarded by _lockObject; the first path to set it wins, and the later completion or
        /// timeout path does nothing.
        /// </summary>
        private bool _eventFired = false;
        private readonly object _lockObject = new object();

        public event EventHandler OnReadStreamData;

        public TcIoTAlySPGetTargetInfo_Cmd Cmd { get; private set; }

        public GetTargetInfoObject() { }


        public void GetStreamClient(TcIoTAlySPGetTargetInfo_Cmd cmd, IExternalBroker broker)
        {
            this.Cmd = cmd;
            _client = new TcIoTBinaryStreamClient
            {
                MainTopic = cmd.TargetName,
                Flags = IotClientFlags.Connect
            };


            _client.SymbolInfo_Receive += Client_SymbolInfo_Receive;
            _client.Desc_Receive += Client_Desc_Receive;

            _client.Init(new TcIoTCommunication_MQTT(broker.ConnSettings));

            // One-shot timer: it fires once after 10 s, because InfiniteTimeSpan turns off
            // repetition. It starts after Init, so the wait also covers connecting.
            _timeoutTimer = new System.Threading.Timer(OnTimeout, null, TimeSpan.FromSeconds(10), System.Threading.Timeout.InfiniteTimeSpan);

        }

        private void OnTimeout(object state)
        {
            lock (_lockObject)
            {
                if (!_eventFired)
                {
                    _eventFired = true;
                    // The event is raised before cleanup, so handlers can still read SymbolInfo
                    // and StreamDesc, which cleanup leaves untouched.
                    OnReadStreamData?.Invoke(this, EventArgs.Empty);
                    CleanupClient();
                }
            }
        }

        private void Client_Desc_Receive(object sender, ITcIoTStreamDescEventArgs args)
        {
            StreamDesc = args.Description;

            CheckFinishedReading();

        }

        private void Client_SymbolInfo_Receive(object sender, ITcIoTSymbolsEventArgs args)
        {
            SymbolInfo = args.SymbolInfo;

            CheckFinishedReading();

        }

        public void CheckFinishedReading()
        {
            // The null check runs outside the lock. The second test of _eventFired inside the lock
            // stops a repeated receive or a racing timeout from raising the event twice.
            if (SymbolInfo is not null && StreamDesc is not null)
            {
                lock (_lockObject)
                {
                    if (!_eventFired)
                    {
                        _eventFired = true;
                        OnReadStreamData?.Invoke(this, EventArgs.Empty);
                        CleanupClient();
                    }
                }
            }
        }

        private void CleanupClient()
        {
            _timeoutTimer?.Dispose();
            _timeoutTimer = null;
            
            // The null check makes cleanup a no-op if the client was never created or was already
            // released.
            if (_client is not null)
            {
                _client.SymbolInfo_Receive -= Client_SymbolInfo_Receive;
                _client.Desc_Receive -= Client_Desc_Receive;
                _client.Dispose();
                _client = null;
            }
        }
        public ITcIoTStream_Symbols? SymbolInfo { get; private set; }
        public ITcIoTStream_Desc? StreamDesc { get; private set; }
    }
}
