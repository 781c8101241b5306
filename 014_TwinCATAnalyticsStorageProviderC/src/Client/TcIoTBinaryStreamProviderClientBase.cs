/*
 * Publishes per-stream metadata (symbol info, stream descriptor and device descriptor) under a
 * historical-stream topic built from MainTopic, ProviderGuid and the stream ID. Each payload has
 * blocking and async sends. Overloads taking typed descriptors pass their RawData, and string
 * overloads pass UTF-8 bytes, into the byte[] variants. Those variants return 1 without sending
 * when Client is null. The topic segments are virtual properties, so a subclass can change the
 * layout.
 */
using System;
using System.Text;
using System.Threading.Tasks;

using TwinCAT.IoT.Definition;

namespace TwinCAT.Analytics.StorageProvider.Communication.Client
{
    public class TcIoTBinaryStreamProviderClientBase : TcIoTClientBase
    {
        #region Properties
        /// <summary>
        /// Joined to the stream ID with no separator, e.g. ID 42 gives "Historical/Stream_42".
        /// </summary>
        protected virtual string HistoricalStreamExtension => "Historical/Stream_";

        protected virtual string SymbolTopicExtension => "Bin/Tx/Symbols";

        protected virtual string DescriptionTopicExtension => "Bin/Tx/Desc";

        protected virtual string DeviceDescTopicExtension => "Desc";

        /// <summary>
        /// Read on every send through CreateHistoricalStreamTopic, so changing it redirects later
        /// sends.
        /// </summary>
        public Guid ProviderGuid { get; set; }
        #endregion

        #region CTor / DTor
        public TcIoTBinaryStreamProviderClientBase(ITcIoTClientInstanceFactory clientFactory) : base(clientFactory.CreateTcIoTClientInstance())
        {
        }

        public TcIoTBinaryStreamProviderClientBase(ITcIoTClient client) : base(client)
        {
        }
        #endregion

        #region Blocking methods
        public int SendStreamSymbolInfo(long streamID, byte[] symbolInfo)
        {
            if (this.Client == null)
            {
                // Return code 1 means there is no underlying client and nothing was sent.
                return 1;
            }
            return this.Client.SendData(this.CreateHistoricalStreamTopic(streamID, this.SymbolTopicExtension), symbolInfo, true);
        }

        public int SendStreamSymbolInfo(long streamID, ITcIoTStream_Symbols symbolInfo)
        {
            return this.SendStreamSymbolInfo(streamID, symbolInfo.RawData);
        }

        public async Task<int> SendStreamSymbolInfoAsync(long streamID, byte[] symbolInfo)
        {
            if (this.Client == null)
            {
                return 1;
            }
            // ConfigureAwait(false) lets the continuation run without returning to the caller's
            // synchronization context.
            return await this.Client.SendDataAsync(this.CreateHistoricalStreamTopic(streamID, this.SymbolTopicExtension), symbolInfo, true).ConfigureAwait(false);
        }

        public async Task<int> SendStreamSymbolInfoAsync(long streamID, ITcIoTStream_Symbols symbolInfo)
        {
            return await this.SendStreamSymbolInfoAsync(streamID, symbolInfo.RawData).ConfigureAwait(false);
        }

        public int SendStreamDescription(long streamID, byte[] desc)
        {
            if (this.Client == null)
            {
                return 1;
            }
            return this.Client.SendData(this.CreateHistoricalStreamTopic(streamID, this.DescriptionTopicExtension), desc, true);
        }

        public int SendStreamDescription(long streamID, ITcIoTStream_Desc desc)
        {
            return this.SendStreamDescription(streamID, desc.RawData);
        }

        public async Task<int> SendStreamDescriptionAsync(long streamID, byte[] desc)
        {
            if (this.Client == null)
            {
                return 1;
            }
            return await this.Client.SendDataAsync(this.CreateHistoricalStreamTopic(streamID, this.DescriptionTopicExtension), desc, true).ConfigureAwait(false);
        }

        public async Task<int> SendStreamDescriptionAsync(long streamID, ITcIoTStream_Desc desc)
        {
            return await this.SendStreamDescriptionAsync(streamID, desc.RawData).ConfigureAwait(false);
        }

        public int SendDeviceDescription(long streamID, byte[] desc)
        {
            if (this.Client == null)
            {
                return 1;
            }
            return this.Client.SendData(this.CreateHistoricalStreamTopic(streamID, this.DeviceDescTopicExtension), desc, true);
        }

        public int SendDeviceDescription(long streamID, string desc)
        {
            // The string is encoded as UTF-8 before it is published.
            return this.SendDeviceDescription(streamID, System.Text.Encoding.UTF8.GetBytes(desc));
        }

        public int SendDeviceDescription(long streamID, ITcIoTDevice_Desc desc)
        {
            return this.SendDeviceDescription(streamID, desc.RawData);
        }

        public async Task<int> SendDeviceDescriptionAsync(long streamID, byte[] desc)
        {
            if (this.Client == null)
            {
                return 1;
            }
            return await this.Client.SendDataAsync(this.CreateHistoricalStreamTopic(streamID, this.DeviceDescTopicExtension), desc, true).ConfigureAwait(false);
        }

        public async Task<int> SendDeviceDescriptionAsync(long streamID, string desc)
        {
            return await this.SendDeviceDescriptionAsync(streamID, System.Text.Encoding.UTF8.GetBytes(desc)).ConfigureAwait(false);
        }

        public async Task<int> SendDeviceDescriptionAsync(long streamID, ITcIoTDevice_Desc desc)
        {
            return await this.SendDeviceDescriptionAsync(streamID, desc.RawData).ConfigureAwait(false);
        }
        #endregion

        #region Helper Functions

        private string CreateHistoricalStreamTopic(long streamId, string extension)
        {
            // Example: MainTopic "m", stream 42, extension "Bin/Tx/Desc" give
            // "m/TcAnalyticsStorageProvider/<guid>/Historical/Stream_42/Bin/Tx/Desc". Replace
            // collapses each pair of slashes, such as those from a MainTopic ending in "/", but a
            // run of three slashes leaves two.
            return $"{MainTopic}/TcAnalyticsStorageProvider/{ProviderGuid.ToString()}/{HistoricalStreamExtension}{streamId}/{ extension}".Replace("//", "/");
        }
        #endregion
        #region IDisposable Support
        /// <summary>
        /// Makes repeated Dispose calls act only once.
        /// </summary>
        private bool disposedValue = false;
        protected override void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    // Base disposal runs only when an underlying client exists; either way the
                    // instance is marked as disposed.
                    if (this.Client != null)
                    {
                        base.Dispose(disposing);
                    }
                }
                disposedValue = true;
            }
        }
        #endregion
    }
}
