using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.ComponentModel;
using TwinCAT.Analytics.StorageProvider.Payload.RuleEnginePipeline;
using TwinCAT.IoT.Communication.AlySP.PayLoad.Cmd.RuleEngine.Resources;

namespace TwinCAT.Analytics.StorageProvider.Payload.Cmd
{
    /// <summary>
    /// A RuleEngine does not have any information about the application layer.
    /// The Payload of the command is meant just for the application layer e.g. Payload.RuleEnginePipeline.TcIoTAlySPRuleEnginePipelineConfigPayload.
    /// </summary>
    public enum TcIoTAlySPRuleEnginePipelineCommandType
    {
        CreateStart,
        TriggerRule,
        StopDelete,
        GetConfig,
        Restart,
        Publish,
        Start,
        Stop,
        Delete
    }

    /// <summary>
    /// Command for a rule-engine pipeline; Payload is opaque to the rule engine and only
    /// interpreted through GetPipelineConfig.
    /// </summary>
    public class TcIoTAlySPRuleEnginePipeline_Cmd : JsonPayload
    {
        public TcIoTAlySPRuleEnginePipeline_Cmd()
            : this(false)
        {
        }
        /// <summary>
        /// property that saves the original ruleEnginePipeline property for resource search if the ruleEnginePipeline is changed (e.g. pipeline clone)
        /// </summary>
        [Browsable(false)]
        [Category("RuleEngine Pipeline")]
        [ReadOnly(true)]
        [JsonProperty(PropertyName = "originalRuleEnginePipeline", NullValueHandling = NullValueHandling.Ignore)]
        public Guid OriginalRuleEnginePipeline { get; set; } = Guid.Empty;

        /// <summary>
        /// Empty Guids and strings are the defaults so a freshly built command serializes without
        /// null fields for these properties.
        /// </summary>
        public TcIoTAlySPRuleEnginePipeline_Cmd(bool encrypted = false)
            : base(encrypted)
        {
            RuleEnginePipeline = Guid.Empty;
            RuleEnginePipelineAlias = string.Empty;
            StorageProvider = Guid.Empty;
            Recorder = Guid.Empty;
            RecorderAlias = string.Empty;
            Payload = new object();
        }

        /// <summary>
        /// Defaults are set first by the chained constructor, so any field missing from the data
        /// keeps its empty default after Init.
        /// </summary>
        public TcIoTAlySPRuleEnginePipeline_Cmd(byte[] data, bool encrypted = false)
          : this(encrypted)
        {
            Init(data);
        }
        /// <summary>
        /// Uniquie identifier to identify an external RuleEnginePipeline instances.
        /// </summary>
        [Browsable(true)]
        [Category("RuleEngine Pipeline")]
        [ReadOnly(true)]
        [JsonProperty(PropertyName = "ruleEnginePipeline")]
        public Guid RuleEnginePipeline { get; set; }

        /// <summary>
        /// The Alias is meant for a more useful identifier e.g. for UI representation.
        /// </summary>
        [Browsable(true)]
        [Category("RuleEngine Pipeline")]
        [ReadOnly(true)]
        [JsonProperty(PropertyName = "alias")]
        public string RuleEnginePipelineAlias { get; set; }

        /// <summary>
        /// This is the ID of the StorageProvider instance there the RuleEngine is running on.
        /// Can be used on the client side to check if there already exist a RuleEngine instance on that storage provider.
        /// To control only one RuleEngine Instance especcially create new instances if need to.
        /// </summary>
        [Browsable(true)]
        [Category("RuleEngine Pipeline")]
        [ReadOnly(true)]
        [JsonProperty(PropertyName = "storageProvider")]
        public Guid StorageProvider { get; set; }

        /// <summary>
        /// Guid of the targeted MQTT Broker which is used for saving the Historical Data.
        /// </summary>
        [ReadOnly(true)]
        [JsonProperty(PropertyName = "recorder")]
        public Guid Recorder { get; set; }

        /// <summary>
        /// Alias name of the targeted MQTT Broker which is used for saving the Historical Data.
        /// </summary>
        [ReadOnly(true)]
        [JsonProperty(PropertyName = "recorderAlias")]
        public string RecorderAlias { get; set; }

        /// <summary>
        /// Defines what kind of Command.
        /// </summary>
        [ReadOnly(true)]
        [JsonProperty(PropertyName = "commandType")]
        [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
        public TcIoTAlySPRuleEnginePipelineCommandType CommandType { get; set; }

        /// <summary>
        /// This object is transparent for the RuleEngine. It is meant for the application layer.
        /// This can by anything like a Json, Byte or any kind of JsonSerializable Object.
        /// e.g. A Payload.RuleEnginePipeline.TcIoTAlySPRuleEnginePipelineConfigPayload.
        /// </summary>
        [ReadOnly(true)]
        [JsonProperty(PropertyName = "payload")]
        public object Payload { get; set; }

        /// <summary>
        /// Serialized as "isAutostart" and part of Equals, so two commands differing only in this
        /// flag are not equal.
        /// </summary>
        [ReadOnly(true)]
        [JsonProperty(PropertyName = "isAutostart")]
        public bool IsAutostart { get; set; }

        /// <summary>
        /// Yields nothing when the payload cannot be read as a pipeline config; each call re-reads
        /// the payload, which may deserialize it again.
        /// </summary>
        public IEnumerable<TcIoTAlySPRecordData_Cmd> GetSubRecordings()
        {
            var pipeline = GetPipelineConfig();
            if (pipeline != null)
            {
                foreach (var sub in pipeline.DataManagement.Recordings)
                {
                    yield return sub;
                }
            }
        }

        /// <summary>
        /// Same lazy pattern as GetSubRecordings: no rules are yielded when the payload is null or
        /// of an unsupported type.
        /// </summary>
        public IEnumerable<TcIoTAlySPRuleConfiguration> GetRules()
        {
            var pipeline = GetPipelineConfig();
            if (pipeline != null)
            {
                foreach (var rule in pipeline.DataManagement.Rules)
                {
                    yield return rule;
                }
            }
        }

        /// <summary>
        /// Payload is compared with object.Equals, so two payloads that hold the same JSON as
        /// separate JObject instances compare unequal unless the payload type overrides Equals.
        /// </summary>
        public override bool Equals(object? obj)
        {
            TcIoTAlySPRuleEnginePipeline_Cmd? item = obj as TcIoTAlySPRuleEnginePipeline_Cmd;

            if (item == null || obj == null)
            {
                return false;
            }

            return    Recorder == item.Recorder
                   && RuleEnginePipelineAlias == item.RuleEnginePipelineAlias
                   && StorageProvider == item.StorageProvider
                   && RuleEnginePipeline == item.RuleEnginePipeline
                   && Recorder == item.Recorder
                   && RecorderAlias == item.RecorderAlias
                   && CommandType == item.CommandType
                   && IsAutostart == item.IsAutostart
                   && object.Equals(Payload, item.Payload);
        }

        /// <summary>
        /// The hash comes from the serialized JSON, not from the fields used in Equals.
        /// </summary>
        public override int GetHashCode() => base.JsonString.GetHashCode();

        /// <summary>
        /// Read the Pipeline from payload. Support constructors:
        /// - TcIoTAlySPRuleEnginePipelineConfigPayload 
        /// - string (Json string)
        /// - JObject
        /// </summary>
        private TcIoTAlySPRuleEnginePipelineConfigPayload? GetPipelineConfig()
        {
            TcIoTAlySPRuleEnginePipelineConfigPayload? config = null;

            if (Payload != null)
            {
                // A payload that arrived over JSON is usually a JObject because the property is
                // typed object, so it is converted here.
                if (Payload is JObject jo)
                {
                    config = jo.ToObject<TcIoTAlySPRuleEnginePipelineConfigPayload>();
                }
                else if (Payload is string js)
                {
                    // A string payload is handed to the config constructor as JSON text.
                    config = new TcIoTAlySPRuleEnginePipelineConfigPayload(js);
                }
                else if (Payload is TcIoTAlySPRuleEnginePipelineConfigPayload payload)
                {
                    config = payload;
                }
            }

            // Any other payload type, such as a byte array, gives null, which the callers treat as
            // having no recordings or rules.
            return config;
        }

        /// <summary>
        /// Clears references after disposal; the reference properties become null even though they
        /// are declared non-nullable.
        /// </summary>
        protected override void OnDispose()
        {
            RuleEnginePipelineAlias = null;
            StorageProvider = Guid.Empty;
            Recorder = Guid.Empty;
            RecorderAlias = null;
            Payload = null;
        }
    }
}
