/*
 * A stage with no check of its own; it reports the base warning and runs its followers.
 */
using TwinCAT.Analytics.StorageProvider.StorageCheck.Stores;

namespace TwinCAT.Analytics.StorageProvider.StorageCheck.Stages.Checks
{
    internal class CreateDataStore_Check(StoreCheck storeConnectionCheck) : CheckStage(storeConnectionCheck)
    {
    }
}
