using Newtonsoft.Json;
using System.Collections.Generic;
using System.Linq;
using System;
using TwinCAT.Analytics.StorageProvider.Payload.RuleEnginePipeline;

namespace TwinCAT.IoT.Communication.AlySP.PayLoad.Cmd.RuleEngine.Resources
{
    /// <summary>
    /// From this child node class are all rule engine nodes inheriting.
    /// This is needed for Visual Tree of Nodes and calculation in HMI
    /// </summary>
    public class TcIoTAlySPRuleNodeConfiguration : IDisposable
    {
        /// <summary>
        /// ID to find this node (for reloading a configuration from a model file for code generation or visualization in HMI)
        /// Id must be greater 0
        /// </summary>
        [JsonProperty(PropertyName = "id")]
        public int NodeID;

        /// <summary>
        /// Name of the node (visualization in RuleEditor HMI)
        /// </summary>
        [JsonProperty(PropertyName = "alias")]
        public string NodeAlias;

        /// <summary>
        /// Position in the Figure (X:Y)
        /// </summary>
        [JsonProperty(PropertyName = "position")]
        public string NodePosition;

        /// <summary>
        /// Defines the node type
        /// </summary>
        [JsonProperty(PropertyName = "type")]
        public TcIoTAlySPNodeTypeDefinition NodeType;

        /// <summary>
        /// Properties for the particular node this can be arbitary or as defined in the Plugin configuration dialog.
        /// </summary>
        [JsonProperty(PropertyName = "properties")]
        public object NodeProperties;

        /// <summary>
        /// IDs of child node which are connected (calling order) to this node
        /// </summary>
        [JsonProperty(PropertyName = "children")]
        public List<int> ChildNodeIDs;

        /// <summary>
        /// Input/Output Mappings
        /// </summary>
        [JsonProperty(PropertyName = "symbolMappings")]
        public Dictionary<int, List<TcIoTAlySPSymbolConfiguration>> InputOutputMappings;

        /// <summary>
        /// These are the used Input/Output mappings of this node
        /// </summary>
        [JsonIgnore]
        public Dictionary<int, List<TcIoTAlySPSymbolConfiguration>> UsedInputOutputMappings => InputOutputMappings.Where(a => a.Value != null && a.Value.Count > 0).ToDictionary(a => a.Key, kv => kv.Value);

        /// <summary>
        /// Initialization of a new instance of class RuleNode.
        /// </summary>
        public TcIoTAlySPRuleNodeConfiguration()
        {
            NodeID = 0;
            NodeAlias = string.Empty;
            // Mappings and children start empty so symbol gathering can enumerate them without
            // null checks; NodePosition and NodeType stay at their defaults.
            NodeProperties = new();
            InputOutputMappings = new Dictionary<int, List<TcIoTAlySPSymbolConfiguration>>();
            ChildNodeIDs = new List<int>();
        }

        /// <summary>
        /// Initialization of a new instance of class TcIoTAlySPRuleNode.
        /// </summary>
        /// <param name="nodeID">Unique ID of this node</param>
        /// <param name="nodeAlias">Node name which was given by the used inside the RuleEditor HMI</param>
        /// <param name="nodePosition">Graphical position of the tree (x:y). Needed for visualization of the Figure in RuleEditor</param>
        /// <param name="nodeType">Type of the node</param>
        /// <param name="nodeProperties">Additional properties (depends on NodeType see above)</param>
        /// <param name="childNodeNames">IDs of child nodes</param>
        /// <param name="inputOutputMappings">InputOutputMappings of Node</param>
        public TcIoTAlySPRuleNodeConfiguration(int nodeID, string nodeAlias, string nodePosition,
            TcIoTAlySPNodeTypeDefinition nodeType, object nodeProperties, List<int> childNodeNames,
            Dictionary<int, List<TcIoTAlySPSymbolConfiguration>> inputOutputMappings)
        {
            NodeID = nodeID;
            NodeAlias = nodeAlias;
            NodePosition = nodePosition;
            NodeType = nodeType;
            NodeProperties = nodeProperties;
            // A null child list becomes empty, but null mappings are stored as given, which makes
            // UsedInputOutputMappings and GetAllSymbolsOfRule throw.
            ChildNodeIDs = childNodeNames != null ? childNodeNames : new List<int>();
            InputOutputMappings = inputOutputMappings;
        }

        /// <summary>
        /// Not an override of object.Equals; ChildNodeIDs is compared element by element, and position,
        /// properties and mappings are ignored. Throws on a null argument.
        /// </summary>
        public bool Equals(TcIoTAlySPRuleNodeConfiguration config)
        {
            if (NodeID == config.NodeID
                    && NodeAlias == config.NodeAlias
                    && NodeType == config.NodeType
                    && (ChildNodeIDs == config.ChildNodeIDs
                        || (config.ChildNodeIDs != null && ChildNodeIDs.SequenceEqual(config.ChildNodeIDs))))
            {
                return true;
            }
            return false;
        }

        public void Dispose()
        {
            NodeID = 0;
            NodeAlias = null;
            NodeProperties = null;
            // InputOutputMappings is kept, but Equals throws after disposal because ChildNodeIDs
            // is null.
            ChildNodeIDs = null;
        }
    }
}
