/*
 * Two cleanup-instance states with the fixed values 0 and 1.
 */
namespace TwinCAT.Analytics.StorageProvider.Payload.Enum
{
    public enum CleanupInstanceStatus
    {
        Running = 0,

        Stopped = 1
    }
}
