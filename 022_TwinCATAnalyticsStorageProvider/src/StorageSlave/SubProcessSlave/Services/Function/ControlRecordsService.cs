/*
 * Carries out record-control commands against the shared RecordDataProcessList on a thread-pool
 * task. Only CancelAllRecordings has an effect here.
 */
using System;
using System.Threading.Tasks;
using TwinCAT.Analytics.StorageProvider.InternalComm.Helper;
using TwinCAT.Analytics.StorageProvider.Logger;
using TwinCAT.Analytics.StorageProvider.StorageSlave.SubProcessSlave.Services.Helper;

namespace TwinCAT.Analytics.StorageProvider.StorageSlave.SubProcessSlave.Services.Function
{
    class ControlRecordsService
    {
        public ControlRecordsService(RecordDataProcessList recorderList, bool crypted = false)
        {
            RecorderList = recorderList;
            Crypted = crypted;
        }
        private RecordDataProcessList RecorderList { get; }    
        private bool Crypted { get; set; }

        public Task Execute(InternalComm_Enums.RecordControlTypes type)
        {
            return Task.Run(() =>
            {
                try
                {
                    // Any other control type is ignored without a log entry. Errors are logged
                    // with their stack trace and not rethrown, so the returned Task does not
                    // fault.
                    if (type == InternalComm_Enums.RecordControlTypes.CancelAllRecordings) RecorderList.CancelAll();
                }
                catch (Exception ex)
                {
                    ASP_Logging.LogServerError("Control Record Service error: " + ex.Message, ex.StackTrace);
                }
            });
        }


    }
}
