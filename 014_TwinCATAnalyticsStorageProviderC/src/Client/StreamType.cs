/*
 * Lists stream payload formats: unknown, binary or JSON.
 */
namespace TwinCAT.Analytics.StorageProvider.Communication.Client
{
    public enum StreamType
    {
        Unknown,
        Bin,
        Json
    }
}
