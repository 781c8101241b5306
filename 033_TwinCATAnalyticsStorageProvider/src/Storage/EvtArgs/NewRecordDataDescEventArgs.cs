/*
 * Event data for IRecordDataMan.NewRecordDataDesc, holding the passed record data description by
 * reference.
 */
using System;
using TwinCAT.Analytics.StorageProvider.Payload.Desc;

namespace TwinCAT.Analytics.StorageProvider.Storage.EvtArgs
{
    public partial class NewRecordDataDescEventArgs : EventArgs
    {
        public NewRecordDataDescEventArgs(TcIoTAlySPRecordData_Desc recordDataDesc)
        {
            RecordDataDesc = recordDataDesc;
        }
    }
}
