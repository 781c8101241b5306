/*
 * License states, ranging from Unknown and Invalid to Demo and Full.
 */
namespace TwinCAT.Analytics.StorageProvider.Payload.Desc
{
    public enum TcIoTAlySPLicense
    {
        Unknown,

        Invalid,

        Demo,

        Full
    }
}
