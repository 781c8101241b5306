/*
 * Starts or stops one storage, picked by its guid.
 */
using System;

namespace TwinCAT.Analytics.StorageProvider.Helper.Interfaces
{
    public interface IStorageController
    {
        void StartNewStorage(Guid storageGuid);
        void StopStorage(Guid storageGuid);
    }
}
