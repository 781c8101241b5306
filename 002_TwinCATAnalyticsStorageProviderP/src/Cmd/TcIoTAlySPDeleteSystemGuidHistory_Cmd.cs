/*
 * Command payload that asks to delete entries from a system guid's history. It carries the system
 * guid as a string, a result topic and the list of entry ids. The byte constructor sets empty
 * string and empty list defaults before Init, and OnDispose sets all three to null.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace TwinCAT.Analytics.StorageProvider.Payload.Cmd
{
    public class TcIoTAlySPDeleteSystemGuidHistory_Cmd: JsonPayload
    {
        public TcIoTAlySPDeleteSystemGuidHistory_Cmd() : this(false)
        {
        }

        public TcIoTAlySPDeleteSystemGuidHistory_Cmd(bool encrypted = false) : base(encrypted)
        {
            SystemGuid = String.Empty;
            ResultTopic = String.Empty;
            EntryIDs = new List<long>();
        }

        public TcIoTAlySPDeleteSystemGuidHistory_Cmd(byte[] data, bool encrypted = false) : this(encrypted)
        {
            Init(data);
        }

        [JsonProperty(PropertyName = "systemGuid")]
        public String SystemGuid { get; set; }

        [JsonProperty(PropertyName = "resultTopic")]
        public String ResultTopic { get; set; }

        /// <summary>
        /// EntryIDs has no NullValueHandling option, so a null list is written as a JSON null.
        /// </summary>
        [JsonProperty(PropertyName = "entryIDs")]
        public List<long> EntryIDs { get; set; }

        protected override void OnDispose()
        {
            SystemGuid = null;
            ResultTopic = null;
            EntryIDs = null;
        }
    }
}
