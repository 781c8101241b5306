/*
 * Three providing states used by HistoricalStreamProvidingUpdateEventArgs, with fixed numeric
 * values 0 through 2.
 */
namespace TwinCAT.Analytics.StorageProvider.StorageSlave.Services.Helper
{
    public enum HistoricalStreamProvidingUpdateState
    {
        Update = 0,
        InitialReady = 1,
        Cleaned = 2
    }
}
