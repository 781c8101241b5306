using System.Linq;

namespace TwinCAT.Analytics.StorageProvider.Payload.RuleEnginePipeline
{
    /// <summary>
    /// This command class is used to pass the resulttopic which can be used to store the node configuration
    /// from the logger service and return the config path within the completion method.
    /// </summary>
    public class TcIoTAlySPRuleEnginePipelineGetConfigPayload
    {
        /// <summary>
        /// Topic on which the config path result should be published.
        /// </summary>
        public string ResultTopic
        {
            get;
            set;
        }
    }
}
