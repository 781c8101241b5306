/*
 * Availability states of a rule engine, with Unknown as the default.
 */
namespace TwinCAT.Analytics.StorageProvider.Payload.Desc
{
    public enum TcIoTAlySPRuleEngineInfo
    {
        Unknown,

        Available,

        NotSupported,

        Error
    }
}
