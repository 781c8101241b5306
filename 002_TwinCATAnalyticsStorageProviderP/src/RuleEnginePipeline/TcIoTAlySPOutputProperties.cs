/*
 * Output node properties add no members to the shared base class.
 */
namespace TwinCAT.Analytics.StorageProvider.Payload.RuleEnginePipeline
{
    public class TcIoTAlySPOutputProperties : TcIoTAlySPRuleNodePropertiesBase
    {
    }
}
