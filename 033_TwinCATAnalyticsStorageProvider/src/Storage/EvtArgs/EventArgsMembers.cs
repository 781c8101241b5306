/*
 * Five partial event-argument classes each get one get-only description property, so the value can
 * be set only in a constructor of its class. A handler reads exactly the description the raiser
 * passed, such as the storage description that StorageHandle.AddStorage hands to
 * NewStorageEventArgs.
 */
using TwinCAT.Analytics.StorageProvider.Payload.Desc;

namespace TwinCAT.Analytics.StorageProvider.Storage.EvtArgs
{
    // The members the constructors of the storage event args set (read by the 034 services).
    public partial class ActiveHistoricalStreamsUpdateEventArgs
    {
        public TcIoTAlySPActiveHistStreams_Desc ActiveHistoricalStreamsDesc { get; }
    }

    public partial class AutoStartRecordingEventArgs
    {
        public TcIoTAlySPAutoStartRecording_Desc AutoStartRec { get; }
    }

    public partial class NewRecordDataDescEventArgs
    {
        public TcIoTAlySPRecordData_Desc RecordDataDesc { get; }
    }

    public partial class NewStorageEventArgs
    {
        public AlySPStorageSlave_Desc StorageDesc { get; }
    }

    public partial class NewRecordingTemplateEventArgs
    {
        public TcIoTAlySPRecordingTemplate_Desc RecordingTemplate { get; }
    }
}
