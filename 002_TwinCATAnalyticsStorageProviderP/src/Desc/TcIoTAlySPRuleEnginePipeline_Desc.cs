/*
 * Describes a rule engine pipeline and the state of its rules as a JSON payload. The Browsable,
 * Category and ReadOnly attributes group the alias, pipeline GUID and status under one heading in
 * a property grid and keep them read-only there. Status is written as its enum name. Equal
 * compares this pipeline with another description, and TcIoTAlySPRuleStatus is a plain per-rule
 * record held in Rules.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace TwinCAT.Analytics.StorageProvider.Payload.Desc
{
    public class TcIoTAlySPRuleEnginePipeline_Desc : JsonPayload
    {
        public TcIoTAlySPRuleEnginePipeline_Desc(bool encrypted = false) : base(encrypted)
        {
            Alias = string.Empty;
            StorageProvider = Guid.Empty;
            Pipeline = Guid.Empty;
            Rules = new List<TcIoTAlySPRuleStatus>();
        }

        public TcIoTAlySPRuleEnginePipeline_Desc(byte[] data, bool encrypted = false) : this(encrypted)
        {
            Init(data);
        }
        [Browsable(true), Category("RuleEngine Pipeline"), ReadOnly(true), JsonProperty(PropertyName = "alias")]
        public string Alias { get; set; }
        [Browsable(true), Category("RuleEngine Pipeline"), ReadOnly(true), JsonProperty(PropertyName = "ruleEnginePipeline")]
        public Guid Pipeline { get; set; }
        [Browsable(true), Category("RuleEngine Pipeline"), ReadOnly(true), JsonProperty(PropertyName = "status")]
        [JsonConverter(typeof(StringEnumConverter))]

        public TcIoTAlySPRuleEnginePipelineStatus Status { get; set; }
        [ReadOnly(true), JsonProperty(PropertyName = "storageProvider")]
        public Guid StorageProvider { get; set; }
        [ReadOnly(true), JsonProperty(PropertyName = "rules")]
        public List<TcIoTAlySPRuleStatus> Rules { get; set; }
        [ReadOnly(true), JsonProperty(PropertyName = "isRetain")]
        public bool IsRetain { get; set; }
        [ReadOnly(true), JsonProperty(PropertyName = "isAutostart")]
        public bool IsAutostart { get; set; }

        /// <summary>
        /// Returns false for null. Alias is not part of the comparison, so two descriptions that
        /// differ only in alias count as equal.
        /// </summary>
        public bool Equal(TcIoTAlySPRuleEnginePipeline_Desc cmd)
        {
            if (cmd == null)
            {
                return false;
            }

            return StorageProvider == cmd.StorageProvider &&
                Pipeline == cmd.Pipeline && 
                Status == cmd.Status &&
                IsRetain == cmd.IsRetain &&
                IsAutostart == cmd.IsAutostart &&
                Rules == cmd.Rules;
        }

        /// <summary>
        /// Drops only Alias and Rules; the rule entries have no Dispose method to call.
        /// </summary>
        protected override void OnDispose()
        {
            Alias = null;
            Rules = null;
        }
    }

    /// <summary>
    /// Not a JsonPayload and has no parameterless constructor, so every value comes in through the
    /// constructor. Properties without JsonProperty keep their C# names when Json.NET serializes
    /// them.
    /// </summary>
    public class TcIoTAlySPRuleStatus
    {

        /// <summary>
        /// ruleRecordings is stored as given, not copied, so later changes the caller makes to that
        /// list show through this object.
        /// </summary>
        public TcIoTAlySPRuleStatus(int ruleID, string ruleAlias, RuleState ruleState,
            DateTime lastStateChange, DateTime nextTriggerevent, DateTime getHistoricalDataStartIndex, string lastErrorMessage, List<Guid> ruleRecordings)
        {
            RuleID = ruleID;
            RuleAlias = ruleAlias;
            RuleState = ruleState;
            LastStateChange = lastStateChange;
            NextTriggerEvent = nextTriggerevent;
            LastErrorMessage = lastErrorMessage;
            GetHistoricalDataStartIndex = getHistoricalDataStartIndex;
            RuleRecordings = ruleRecordings;
        }
        [Browsable(true), Category("Rule"), ReadOnly(true)]
        public string RuleAlias { get; set; }
        [Browsable(true), Category("Rule"), ReadOnly(true)]
        public int RuleID { get; set; }
        [Browsable(true), Category("Rule"), ReadOnly(true)]
        public RuleState RuleState { get; set; }
        /// <summary>
        /// These five properties carry no Browsable, Category or ReadOnly attributes, so a property
        /// grid lists them outside the Rule grouping and lets them be edited.
        /// </summary>
        public DateTime LastStateChange { get; set; }
        public DateTime NextTriggerEvent { get; set; }
        public DateTime GetHistoricalDataStartIndex { get; set; }
        public string LastErrorMessage { get; set; }
        public List<Guid> RuleRecordings { get; set; }
    }
}
