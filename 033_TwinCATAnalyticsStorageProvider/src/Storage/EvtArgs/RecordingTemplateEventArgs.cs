/*
 * Event data for IRecordTemplateMan: the first class carries the whole template for
 * RecordingTemplateAddedOrUpdated, which covers updates as well as additions; the second carries
 * only the guid for RecordingTemplateDeleted.
 */
using System;
using TwinCAT.Analytics.StorageProvider.Payload.Desc;

namespace TwinCAT.Analytics.StorageProvider.Storage.EvtArgs
{
    public partial class NewRecordingTemplateEventArgs : EventArgs
    {
        public NewRecordingTemplateEventArgs(TcIoTAlySPRecordingTemplate_Desc recordingTemplate)
        {
            RecordingTemplate = recordingTemplate;
        }
    }

    public class DeletedRecordingTemplateEventArgs : EventArgs
    {
        public Guid TemplateGuid;

        public DeletedRecordingTemplateEventArgs(Guid templateGuid)
        {
            TemplateGuid = templateGuid;
        }
    }
}
