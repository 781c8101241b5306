/*
 * Holds one MQTT broker entry (id, host, port, alias, security flag and topic list) as a JSON
 * payload built on JsonPayload. The parameterless constructor fills every property with an empty
 * value. The explicit constructor stores the given values. The byte-array constructor first runs
 * the parameterless one, so any property that Init does not replace keeps its empty default.
 * OnDispose resets every property and releases the topic list.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace TwinCAT.Analytics.StorageProvider.Payload.Desc
{
    public class AlySPBroker_Desc : JsonPayload
    {
        #region Constructor

        public AlySPBroker_Desc(bool encrypted = false)
            :
            base(encrypted)
        {
            BrokerGuid = new Guid();
            Broker = string.Empty;
            Port = 0;
            Alias = string.Empty;
            Secure = false;
            // The list starts empty rather than null, so callers can add topics straight after
            // default construction.
            TopicList = new List<string>();
        }

        public AlySPBroker_Desc(Guid brokerGuid, string broker, int port, string alias, bool secure, List<string> topicList, bool encrypted = false)
            :
                base(encrypted)
        {
            BrokerGuid = brokerGuid;
            Broker = broker;
            Port = port;
            Alias = alias;
            Secure = secure;
            // The caller's list is stored by reference, not copied, so the caller's later edits
            // show here and OnDispose clears that same list.
            TopicList = topicList;
        }

        public AlySPBroker_Desc(byte[] data, bool encrypted = false)
            :
                this(encrypted)
        {
            // Init runs only after the defaults above are set.
            Init(data);
        }
        #endregion

        #region Properties

        /// <summary>
        /// Identification of a broker
        /// <remarks>This value is a readonly value.</remarks>
        /// </summary>
        [ReadOnly(true)]
        [JsonProperty(PropertyName = "brokerGuid")]
        public Guid BrokerGuid
        {
            get;
            set;
        }

        /// <summary>
        /// Broker url
        /// </summary>
        [ReadOnly(true)]
        [JsonProperty(PropertyName = "broker")]
        public string Broker
        {
            get;
            set;
        }

        /// <summary>
        /// Broker Port
        /// </summary>
        [ReadOnly(true)]
        [JsonProperty(PropertyName = "port")]
        public int Port
        {
            get;
            set;
        }

        /// <summary>
        /// Broker Alias
        /// </summary>
        [ReadOnly(true)]
        [JsonProperty(PropertyName = "alias")]
        public string Alias
        {
            get;
            set;
        } 

        /// <summary>
        /// Security configuration of the Mqtt-Broker
        /// </summary>
        [ReadOnly(true)]
        [JsonProperty(PropertyName = "secure")]
        public bool Secure
        {
            get;
            set;
        }

        /// <summary>
        /// Topic list
        /// </summary>
        [ReadOnly(true)]
        [JsonProperty(PropertyName = "topicList")]
        public List<string> TopicList
        { 
            get;
            set;
        }
        #endregion

        #region Methods

        protected override void OnDispose()
        {
            BrokerGuid = new Guid();
            Broker = string.Empty;
            Port = 0;
            Alias = string.Empty;
            Secure = false;
            // The list can be null here, either because the explicit constructor was given null or
            // because OnDispose already ran once.
            if(TopicList != null)
            {
                TopicList.Clear();
                TopicList = null;
            }
        }

        #endregion
    }
}
