/*
 * Holds one parameter change, made up of node ID, parameter name and value, all as strings, for
 * JSON exchange under the property names set in the attributes.
 */
using Newtonsoft.Json;

namespace TwinCAT.IoT.Communication.AlySP.PayLoad.Cmd.RuleEngine.Resources
{
    internal class ParameterUpdate : IDisposable
    {
        [JsonProperty(PropertyName = "NodeID")]
        public string NodeID;
        [JsonProperty(PropertyName = "Parameter")]
        public string Parameter;
        [JsonProperty(PropertyName = "Value")]
        public string Value;
        /// <summary>
        /// Value stays null here, while NodeID and Parameter start as empty strings.
        /// </summary>
        public ParameterUpdate()
        {
            this.NodeID = string.Empty;
            this.Parameter = string.Empty;
        }
        public ParameterUpdate(string nodeID, string parameter, string value)
        {
            this.NodeID = nodeID;
            this.Parameter = parameter;
            this.Value = value;
        }

        /// <summary>
        /// String == compares content, and two null values match; config itself must not be null,
        /// or the field access throws.
        /// </summary>
        public bool Equals(ParameterUpdate config)
        {
            if (this.NodeID == config.NodeID &&
                this.Parameter == config.Parameter &&
                this.Value == config.Value)
                return true;
            else
                return false;
        }

        /// <summary>
        /// Sets all three fields to null, so later comparisons see only nulls.
        /// </summary>
        public void Dispose()
        {
            NodeID = null;
            Parameter = null;
            Value = null;
        }
    }
}
