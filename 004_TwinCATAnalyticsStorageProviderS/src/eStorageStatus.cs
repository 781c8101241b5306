/*
 * Connection states of a store; Connected is the default zero.
 */
namespace TwinCAT.Analytics.StorageProvider.Storage
{
    public enum eStorageStatus
    {
        Connected,
        WaitingForConnection,
        WaitingForReconnection,
        Disconnected,
        Migrate,
    }
}
