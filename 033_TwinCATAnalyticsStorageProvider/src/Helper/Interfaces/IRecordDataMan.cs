using System;
using TwinCAT.Analytics.StorageProvider.Payload.Desc;
using TwinCAT.Analytics.StorageProvider.Storage.EvtArgs;

namespace TwinCAT.Analytics.StorageProvider.Helper.Interfaces
{
    /// <summary>
    /// Runs record-data jobs and announces each new job description.
    /// </summary>
    public interface IRecordDataMan
    {
        void Start();
        System.Threading.Tasks.Task Stop();
        void Close();
        event EventHandler<NewRecordDataDescEventArgs> NewRecordDataDesc;
        void StopRecordData(Guid recordDataGuid);
        void CancelAllRecordData();
    }
}
