/*
 * Carries one rule-engine node's parameter changes for JSON exchange: a numeric node ID plus a
 * list of ParameterUpdate entries, under the names fixed by the attributes.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace TwinCAT.IoT.Communication.AlySP.PayLoad.Cmd.RuleEngine.Resources
{
    internal class NodeUpdate : IDisposable
    {
        [JsonProperty(PropertyName = "NodeID")]
        public int NodeID;
        [JsonProperty(PropertyName = "ParameterUpdates")]
        public List<ParameterUpdate> ParameterUpdates;

        /// <summary>
        /// Starts with node 0 and an empty list, so a fresh object serializes with an empty
        /// ParameterUpdates array.
        /// </summary>
        public NodeUpdate()
        {
            this.NodeID = 0;
            this.ParameterUpdates = new List<ParameterUpdate>();
        }
        /// <summary>
        /// The given list is stored as is, and a null list passes through unchanged.
        /// </summary>
        public NodeUpdate(int nodeID, List<ParameterUpdate> parameterUpdates)
        {
            this.NodeID = nodeID;
            this.ParameterUpdates = parameterUpdates;
        }
        public bool Equals(NodeUpdate config)
        {
            if (this.NodeID == config.NodeID &&
               this.ParameterUpdates.Equals(config.ParameterUpdates))
                return true;
            else
                return false;
        }

        /// <summary>
        /// Only resets the fields; code that reads ParameterUpdates after Dispose gets null.
        /// </summary>
        public void Dispose()
        {
            NodeID = 0;
            ParameterUpdates = null;
        }
    }
}
