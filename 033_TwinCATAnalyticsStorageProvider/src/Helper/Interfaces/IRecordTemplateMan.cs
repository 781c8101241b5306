/*
 * Declares the store of recording templates: a dictionary keyed by template guid, loaded or
 * reloaded, added to or updated from a record-data command and comment, and pruned by guid, with
 * events for both changes.
 */
using TwinCAT.Analytics.StorageProvider.Payload.Desc;
using TwinCAT.Analytics.StorageProvider.Payload.Cmd;
using System;
using TwinCAT.Analytics.StorageProvider.Storage.EvtArgs;

namespace TwinCAT.Analytics.StorageProvider.Helper.Interfaces
{
    public interface IRecordTemplateMan
    {
        event EventHandler<NewRecordingTemplateEventArgs> RecordingTemplateAddedOrUpdated;
        event EventHandler<DeletedRecordingTemplateEventArgs> RecordingTemplateDeleted;

        void InitRecordingTemplates();
        void ReloadTemplates();
        void DeleteRecordingTemplate(Guid templateGuid);
        System.Collections.Generic.Dictionary<Guid, TcIoTAlySPRecordingTemplate_Desc> RecordingTemplates { get; }
        void UpdateOrAddRecordingTemplate(Guid templateGuid, TcIoTAlySPRecordData_Cmd cmd, string comment);
    }
}
