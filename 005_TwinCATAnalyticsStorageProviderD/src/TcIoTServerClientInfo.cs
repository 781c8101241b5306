/*
 * Exposes a read-only view of one MQTT client's connection status from an MQTTnet server, and can
 * render it as indented JSON. The internal constructor takes the MqttClientStatus, and every
 * property forwards to that object on each access, so no values are copied when the wrapper is
 * built.
 */
using MQTTnet.Server;
using System;
using System.Text.Json;

namespace TwinCAT.Analytics.StorageProvider.Distributor
{
    public class TcIoTServerClientInfo
    {
        /// <summary>
        /// The wrapped status. The constructor sets it once, and every property reads from it.
        /// </summary>
        private MqttClientStatus _ClientStatus;

        internal TcIoTServerClientInfo(MqttClientStatus clientStatus)
        {
            _ClientStatus = clientStatus;
        }

        public string ClientId
        {
            get
            {
                return _ClientStatus.Id;
            }
        }
        public string Endpoint
        {
            get
            {
                return _ClientStatus.Endpoint;
            }
        }

        /// <summary>
        /// The DateTime values come straight from the status object, with no change of kind or time
        /// zone.
        /// </summary>
        public DateTime ConnectedTimestamp
        {
            get
            {
                return _ClientStatus.ConnectedTimestamp;
            }
        }

        public DateTime LastPacketReceivedTimestamp
        {
            get
            {
                return _ClientStatus.LastPacketReceivedTimestamp;
            }
        }

        public DateTime LastPacketSentTimestamp
        {
            get
            {
                return _ClientStatus.LastPacketSentTimestamp;
            }
        }

        public DateTime LastNonKeepAlivePacketReceivedTimestamp
        {
            get
            {
                return _ClientStatus.LastNonKeepAlivePacketReceivedTimestamp;
            }
        }

        public long ReceivedApplicationMessagesCount
        {
            get
            {
                return _ClientStatus.ReceivedApplicationMessagesCount;
            }
        }

        public long SentApplicationMessagesCount
        {
            get
            {
                return _ClientStatus.SentApplicationMessagesCount;
            }
        }

        public long ReceivedPacketsCount
        {
            get
            {
                return _ClientStatus.ReceivedPacketsCount;
            }
        }

        public long SentPacketsCount
        {
            get
            {
                return _ClientStatus.SentPacketsCount;
            }
        }

        public long BytesSent
        {
            get
            {
                return _ClientStatus.BytesSent;
            }
        }

        public long BytesReceived
        {
            get
            {
                return _ClientStatus.BytesReceived;
            }
        }

        /// <summary>
        /// Serializes only the public properties listed here, not the private _ClientStatus field,
        /// so the JSON holds flat values, with timestamps in ISO 8601 form.
        /// </summary>
        public override string ToString()
        {
            return JsonSerializer.Serialize(this, _JsonOptions);
        }

        /// <summary>
        /// Shared by all instances and reused on every ToString call; WriteIndented puts each
        /// property on its own line.
        /// </summary>
        private static readonly JsonSerializerOptions _JsonOptions = new JsonSerializerOptions
        {
            WriteIndented = true
        };
    }
}
