/*
 * Stage for the LookForBaseTables flag. Both constructors only set Name; the store comes from
 * StoreCheck.GetPreviousStore or is passed in.
 */
using TwinCAT.Analytics.StorageProvider.Storage;
using TwinCAT.Analytics.StorageProvider.StorageCheck.Stores;

namespace TwinCAT.Analytics.StorageProvider.StorageCheck.Stages.Checks
{
    internal class LookForBaseTables_Check : CheckStage
    {
        public LookForBaseTables_Check(StoreCheck storeStorageCheck) : base(storeStorageCheck)
        {
            Name = CheckStages.LookForBaseTables;
        }

        public LookForBaseTables_Check(StoreCheck storeStorageCheck, DataStore store) : base(storeStorageCheck, store)
        {
            Name = CheckStages.LookForBaseTables;
        }

    }
}
