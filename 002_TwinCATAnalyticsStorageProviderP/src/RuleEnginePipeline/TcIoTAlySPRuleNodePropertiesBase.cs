/*
 * Empty base class of the node property classes, with no members.
 */
using TwinCAT.Analytics.StorageProvider.Info;

namespace TwinCAT.Analytics.StorageProvider.Payload.RuleEnginePipeline
{
    public class TcIoTAlySPRuleNodePropertiesBase
    {
    }
}
