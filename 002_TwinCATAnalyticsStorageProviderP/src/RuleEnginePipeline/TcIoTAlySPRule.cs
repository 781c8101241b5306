using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using TwinCAT.Analytics.StorageProvider.Payload.Cmd;
using TwinCAT.IoT.Communication.AlySP.PayLoad.Cmd.RuleEngine.Resources;

namespace TwinCAT.Analytics.StorageProvider.Payload.RuleEnginePipeline
{
    /// <summary>
    /// Payload that carries the whole rule engine configuration as JSON under "dataManagement";
    /// equality and hashing defer entirely to that object.
    /// </summary>
    public class TcIoTAlySPRuleEnginePipelineConfigPayload : JsonPayload
    {
        /// <summary>
        /// Overloads that take a string or bytes always build a non-encrypted or caller-chosen
        /// instance first, so DataManagement exists before Init fills it.
        /// </summary>
        public TcIoTAlySPRuleEnginePipelineConfigPayload() : this(false) { }
        public TcIoTAlySPRuleEnginePipelineConfigPayload(string payload) : this(false)
        {
            Init(payload);
        }

        /// <summary>
        /// Initializes a new instance of class TcIoTAlySPRuleEnginePipelineConfigPayload
        /// </summary>
        /// <param name="encrypted">Byte Array may be encrypted</param>
        public TcIoTAlySPRuleEnginePipelineConfigPayload(bool encrypted = false) : base(encrypted)
        {
            // Set before any Init call so a payload without a "dataManagement" entry still has a
            // non-null configuration.
            DataManagement = new TcIoTAlySPDataManagementConfiguration();
        }

        public TcIoTAlySPRuleEnginePipelineConfigPayload(byte[] data, bool encrypted = false) : this(encrypted)
        {
            Init(data);
        }

        [ReadOnly(true)]
        [JsonProperty(PropertyName = "dataManagement")]
        public TcIoTAlySPDataManagementConfiguration DataManagement { get; set; }

        public override bool Equals(object obj)
        {
            TcIoTAlySPRuleEnginePipelineConfigPayload o = obj as TcIoTAlySPRuleEnginePipelineConfigPayload;
            // Throws if DataManagement was cleared by OnDispose, since it is dereferenced without
            // a null check.
            return o != null && o is TcIoTAlySPRuleEnginePipelineConfigPayload obj1 && DataManagement.Equals(obj1.DataManagement);
        }

        public override int GetHashCode()
        {
            return this.DataManagement.GetHashCode();
        }

        protected override void OnDispose()
        {
            // After disposal Equals and GetHashCode throw, because both read DataManagement.
            DataManagement = null;
        }
    }

    public class TcIoTAlySPDataManagementConfiguration
    {
        /// <summary>
        /// Serialized form of ConfigVersion; Version.Parse throws on null or malformed text such as
        /// "1.2.x", so a bad "configVersion" fails deserialization.
        /// </summary>
        [JsonProperty(PropertyName = "configVersion")]
        public string VersionString
        {
            get
            {
                return ConfigVersion.ToString();
            }
            set
            {
                ConfigVersion = Version.Parse(value);
            }
        }

        [JsonIgnore]
        public Version ConfigVersion { get; set; } = new Version(0, 0, 0, 2);

        public TcIoTAlySPPipelineInputConfiguration ExternalSources { get; set; } = new TcIoTAlySPPipelineInputConfiguration();

        public List<TcIoTAlySPRuleConfiguration> Rules { get; set; } = new List<TcIoTAlySPRuleConfiguration>();

        /// <summary>
        /// Rebuilt on every read by concatenating each rule's recordings in rule order, so two
        /// reads never return the same instance.
        /// </summary>
        [JsonIgnore]
        public System.Collections.ObjectModel.ReadOnlyCollection<TcIoTAlySPRecordData_Cmd> Recordings
        {
            get
            {
                List<TcIoTAlySPRecordData_Cmd> Recordings = new List<TcIoTAlySPRecordData_Cmd>();
                foreach (TcIoTAlySPRuleConfiguration rule in Rules)
                {
                    // Rules whose Recordings was set to null contribute nothing instead of
                    // throwing.
                    if (rule.Recordings != null)
                    {
                        Recordings.AddRange(rule.Recordings);
                    }
                }

                return new System.Collections.ObjectModel.ReadOnlyCollection<TcIoTAlySPRecordData_Cmd>(Recordings);
            }
        }

        public override bool Equals(object obj)
        {
            if (!(obj is TcIoTAlySPDataManagementConfiguration))
            {
                return false;
            }

            TcIoTAlySPDataManagementConfiguration dataManagement = (TcIoTAlySPDataManagementConfiguration)obj;
            // Rules is compared by reference; Recordings is a fresh collection on each read, so it
            // is compared element by element.
            if (!this.ExternalSources.Equals(((TcIoTAlySPDataManagementConfiguration)obj).ExternalSources) || !object.ReferenceEquals(this.Rules, dataManagement.Rules) || !this.Recordings.SequenceEqual(dataManagement.Recordings))
            {
                return false;
            }

            return true;
        }

        public override int GetHashCode()
        {
            // Hashes the Rules list reference, which Equals requires to be identical.
            return this.Rules.GetHashCode();
        }

        /// <summary>
        /// Gets all symbols of a single rule.
        /// </summary>
        /// <param name="ruleID"></param>
        public List<TcIoTAlySPSymbolConfiguration> GetAllSymbolsOfRule(int ruleID)
        {
            // Symbol list
            List<TcIoTAlySPSymbolConfiguration> allSymbols = new List<TcIoTAlySPSymbolConfiguration>();

            // If several rules share the ID, only the first one is used.
            TcIoTAlySPRuleConfiguration requestedRule = this.Rules.FirstOrDefault(a => a.RuleID == ruleID);

            // Check if requestedRule exists
            if (requestedRule != null)
            {
                // Adding Input/Output Mappings from nodes
                allSymbols.AddRange(requestedRule.Nodes.SelectMany(a => a.InputOutputMappings.SelectMany(b => b.Value)).ToList());

                // Adding Symbols of connection nodes
                foreach (TcIoTAlySPRuleInputSource ruleInputSource in requestedRule.InputSources)
                {
                    // Check if Symbol is in MQTT connection node.
                    TcIoTAlySPRuleMqttInputSource ruleMqttInputSource = this.ExternalSources.MqttData.FirstOrDefault(a => a.ID == ruleInputSource.ID);
                    // An MQTT source wins over a rule logger with the same ID; the logger lookup
                    // is then skipped.
                    if (ruleMqttInputSource != null)
                    {
                        allSymbols.AddRange(ruleMqttInputSource.Symbols);
                        continue;
                    }

                    // Check if Symbol is in Rule Connection node.
                    TcIoTAlySPRuleConfiguration inputSourceRule = this.Rules.FirstOrDefault(a => a.Logger.Any(b => b.GetLoggerID() == ruleInputSource.ID));
                    // Input IDs that match neither an MQTT source nor any rule's logger add no
                    // symbols.
                    if (inputSourceRule != null)
                    {
                        TcIoTAlySPRuleLoggerConfiguration foundinputRuleLogger = inputSourceRule.Logger.FirstOrDefault(a => a.GetLoggerID() == ruleInputSource.ID);

                        // Check if LoggerID Exists
                        if (foundinputRuleLogger != null)
                        {
                            allSymbols.AddRange(foundinputRuleLogger.InputOutputMappings.Values.SelectMany(symbol => symbol).ToList());
                        }
                    }
                }
                
            }
            return allSymbols;
        }
    }

    /// <summary>
    /// One rule: its inputs, processing nodes, loggers, recordings and trigger. Fields and
    /// properties are both serialized by Newtonsoft.Json.
    /// </summary>
    public class TcIoTAlySPRuleConfiguration
    {
        public string RuleAlias;

        public int RuleID;

        public string Position;

        public TcIoTAlySPRuleTypes RuleType;

        public List<TcIoTAlySPRuleInputSource> InputSources { get; set; } = new List<TcIoTAlySPRuleInputSource>();
        public List<TcIoTAlySPRuleNodeConfiguration> Nodes { get; set; } = new List<TcIoTAlySPRuleNodeConfiguration>();
        public List<TcIoTAlySPRuleLoggerConfiguration> Logger { get; set; } = new List<TcIoTAlySPRuleLoggerConfiguration>();
        public List<TcIoTAlySPRecordData_Cmd> Recordings { get; set; } = new List<TcIoTAlySPRecordData_Cmd>();

        public TcIoTAlySPTriggerConfiguration Trigger { get; set; } = new TcIoTAlySPTriggerConfiguration();

        public override bool Equals(object obj)
        {
            if (!(obj is TcIoTAlySPRuleConfiguration))
            {
                return false;
            }

            TcIoTAlySPRuleConfiguration rule = (TcIoTAlySPRuleConfiguration)obj;
            // The list members are compared with List.Equals, which is reference equality, so
            // rules loaded separately with equal content are unequal; RuleType is not part of the
            // comparison.
            if (this.RuleAlias == rule.RuleAlias && this.RuleID == rule.RuleID && this.Position == rule.Position &&
               this.InputSources.Equals(rule.InputSources) && this.Nodes.Equals(rule.Nodes) && this.Logger.Equals(rule.Logger) &&
               this.Recordings.Equals(rule.Recordings) && this.Trigger.Equals(rule.Trigger))
            {
                return true;
            }

            return false;
        }
    }

    public class TcIoTAlySPPipelineInputConfiguration
    {
        /// <summary>
        /// Mqtt Data Sources from which data can be read
        /// </summary>
        public List<TcIoTAlySPRuleMqttInputSource> MqttData { get; set; } = new List<TcIoTAlySPRuleMqttInputSource>();

        public override bool Equals(object obj)
        {
            if (!(obj is TcIoTAlySPPipelineInputConfiguration))
            {
                return false;
            }

            TcIoTAlySPPipelineInputConfiguration input = (TcIoTAlySPPipelineInputConfiguration)obj;

            // Order-sensitive: the same sources in another order make the configurations unequal.
            if(!this.MqttData.SequenceEqual(input.MqttData))
            {
                return false;
            }

            return true;
        }

        public override int GetHashCode()
        {
            // Hashes the list reference, so instances that Equals treats as equal can hash
            // differently.
            return this.MqttData.GetHashCode();
        }
    }

    public abstract class TcIoTAlySPRuleInputSourceBase
    {
        public List<TcIoTAlySPSymbolConfiguration> Symbols { get; set; } = new List<TcIoTAlySPSymbolConfiguration>();

        public TcIoTAlySPRuleInputSourceBase()
        {
            // Repeats the initializer; either one alone leaves Symbols non-null.
            Symbols = new List<TcIoTAlySPSymbolConfiguration>();
        }
    }

    /// <summary>
    /// Reference from a rule to an input by ID; GetAllSymbolsOfRule resolves it first against MQTT
    /// sources, then against rule logger IDs.
    /// </summary>
    public class TcIoTAlySPRuleInputSource
    {
        /// <summary>
        /// ID of the connector. Should match the id in the external source configuration and is also this is the name of the model file attribute connector.
        /// </summary>
        [JsonProperty(PropertyName = "id")]
        public int ID { get; set; }
    }

    public abstract class TcIoTAlySPRuleMqttInputSourceBase : TcIoTAlySPRuleInputSourceBase
    {
        /// <summary>
        /// Broker Address
        /// </summary>
        [JsonIgnore]
        [Obsolete("Broker is obsolete. Use BrokerGuid instead.")]
        public string Broker => MqttConnectionHelper.GetBroker(Connection);

        /// <summary>
        /// Broker Port
        /// </summary>
        [JsonIgnore]
        [Obsolete("BrokerPort is obsolete. Use BrokerGuid instead.")]
        public uint BrokerPort => MqttConnectionHelper.GetPort(Connection);

        /// <summary>
        /// Used Mqtt Connection in IoT Communcation.
        /// </summary>
        [Obsolete("Connection is obsolete. Use BrokerGuid instead.")]
        public string Connection { get; set; }

        /// <summary>
        /// Configured Mqtt Connection for this Rule the engine
        /// </summary>
        public Guid BrokerGuid { get; set; }

        /// <summary>
        /// Topic
        /// </summary>
        public string StreamTopic { get; set; }

        /// <summary>
        /// ID of stream (systemID)
        /// </summary>
        public Guid SystemID { get; set; }

        /// <summary>
        /// The logical name of a stream (could be a concrete Storage Provider alias or a NAT alias etc.)
        /// </summary>
        public string SystemIDAlias { get; set; }

        /// <summary>
        /// CycleTime. Needed if Symbols are external data paths.
        /// </summary>
        public ulong CycleTime { get; set; }

        /// <summary>
        /// The position of the input source in the (visual) tree inside a TcIoTAlySPDataManagementConfiguration.
        /// </summary>
        public string NodePosition { get; set; }
    }

    /// <summary>
    /// The "id" is what TcIoTAlySPRuleInputSource.ID is matched against.
    /// </summary>
    public class TcIoTAlySPRuleMqttInputSource : TcIoTAlySPRuleMqttInputSourceBase
    {
        /// <summary>
        /// ID of the connector. Should match the id in the external source configuration and is also this is the name of the model file attribute connector.
        /// </summary>
        [JsonProperty(PropertyName = "id")]
        public int ID { get; set; }
    }

    public class TcIoTAlySPRuleInputSourceConfiguration : TcIoTAlySPRuleInputSourceBase
    {
        public int SourceRuleID { get; set; }

    }

    public class TcIoTAlySPRuleStorageProviderInputSource : TcIoTAlySPRuleMqttInputSourceBase
    {
    }
}
