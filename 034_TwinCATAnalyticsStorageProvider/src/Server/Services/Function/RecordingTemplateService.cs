/*
 * Decodes a raw byte payload into a recording-template command and applies it to the shared
 * template manager as a create, delete or update, running on the thread pool. A create is refused
 * when the guid is empty or the command is missing, when the guid is already stored, or when an
 * optional autostart handler reports a matching autostart. An update is refused when the guid is
 * not stored. Each refusal is logged, and any exception in the task body is caught and logged, so
 * the returned task does not fault.
 */
using System;
using System.Threading.Tasks;
using TwinCAT.Analytics.StorageProvider.ASP_Enum;
using TwinCAT.Analytics.StorageProvider.Helper.Interfaces;
using TwinCAT.Analytics.StorageProvider.Logger;
using TwinCAT.Analytics.StorageProvider.Payload.Cmd;
using TwinCAT.Analytics.StorageProvider.Services;
using TwinCAT.Analytics.StorageProvider.StorageHandler.Helper;

namespace TwinCAT.Analytics.StorageProvider.Server.Services.Function
{
    /// <summary>
    /// service that creates recording templates on irregular IoTHub requests.
    /// </summary>
    internal class RecordingTemplateService : IFunctionService
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="recordTemplateManager">RecordTemplateManagement instance</param>
        /// <param name="autoStartHandler">Reference to AutoStartRecordingHandler to check for AutoStarts, that might include the Template</param>
        /// <param name="crypted">Is handled payload encrypted?</param>
        internal RecordingTemplateService(IRecordTemplateMan recordTemplateManager, AutoStartRecordingHandler autoStartHandler = null, bool crypted = false)
        {
            // The manager is the store that every command reads and changes; it is not
            // null-checked here, so a null manager only shows up as an exception that Execute
            // logs.
            RecordTemplateManager = recordTemplateManager;
            // Null is allowed and simply skips the autostart check during Create.
            AutoStartHandler = autoStartHandler;
            Crypted = crypted;
        }

        /// <summary>
        /// Are the received payloads encrypted?
        /// </summary>
        private bool Crypted { get; set; }

        /// <summary>
        /// List of recording Templates
        /// </summary>
        private IRecordTemplateMan RecordTemplateManager { get; set; }

        /// <summary>
        ///  reference to the recording handler object ( to check for autostarts conputably)
        /// </summary>
        private AutoStartRecordingHandler? AutoStartHandler { get; set; }

        public Task Execute(byte[] data)
        {
            // The work is queued to the thread pool, so calls that are not awaited can run at the
            // same time against the same manager.
            return Task.Run(() =>
             {
                 try
                 {
                    
                     // The request is built from the raw bytes and disposed when the switch
                     // finishes, including after the early returns. A failure while building it
                     // lands in the catch below.
                     using (TcIoTAlySPRecordingTemplate_Cmd RecordTemplateRequest = new TcIoTAlySPRecordingTemplate_Cmd(data))
                     {
                         // A command type other than these three matches no case, so nothing is
                         // done and nothing is logged.
                         switch (RecordTemplateRequest.RecordingTemplateType)
                         {
                             case RecordingTemplateCmdType.Create:

                                 // Both checks are needed because the template is stored under
                                 // this guid from a copy of the command.
                                 if (RecordTemplateRequest.TemplateGuid == Guid.Empty || RecordTemplateRequest.RecordDataCommand == null)
                                 {
                                     ASP_Logging.LogServerWarning($"Could not create Recording Template, because no Command or no TemplateGuid was provided.");
                                     return;
                                 }

                                 //recording template already exists
                                 if (RecordTemplateManager.RecordingTemplates.ContainsKey(RecordTemplateRequest.TemplateGuid))
                                 {
                                     ASP_Logging.LogServerInfo($"Could not create RecordingTemplate with Guid: {RecordTemplateRequest.TemplateGuid} , because it already exists");
                                     return;
                                 }

                                 //recording template is already started via Autostart in a recording ... ignore
                                 if (AutoStartHandler != null && AutoStartHandler.HasMatchingAutoStart(RecordTemplateRequest.RecordDataCommand))
                                 {
                                     ASP_Logging.LogServerInfo($"RecordingTemplate with Guid: {RecordTemplateRequest.TemplateGuid} was not created, because a matching AutoStart Recording already exists.");
                                     return;
                                 }

                                 // Create replaces a null comment with an empty string before
                                 // storing it; Update passes the comment on as it was received.
                                 if (RecordTemplateRequest.Comment == null) { RecordTemplateRequest.Comment = string.Empty; }

                                 // The manager is given Copy() of the command rather than the
                                 // request's own instance, which is disposed at the end of the
                                 // using block.
                                 ASP_Logging.LogServerInfo($"Creating RecordingTemplate with Guid: {RecordTemplateRequest.TemplateGuid}");


                                 //create new template and assign template ID
                                 RecordTemplateManager.UpdateOrAddRecordingTemplate(RecordTemplateRequest.TemplateGuid, RecordTemplateRequest.RecordDataCommand.Copy(), RecordTemplateRequest.Comment);

                                 break;

                             case RecordingTemplateCmdType.Delete:

                                 //delete template:
                                 ASP_Logging.LogServerInfo($"Deleting RecordingTemplate with Guid: {RecordTemplateRequest.TemplateGuid}");
                                 // No existence check is made first, so how an unknown guid is
                                 // handled is up to the manager.
                                 RecordTemplateManager.DeleteRecordingTemplate(RecordTemplateRequest.TemplateGuid);

                                 break;

                             case RecordingTemplateCmdType.Update:
                                 //update
                                 if (!RecordTemplateManager.RecordingTemplates.ContainsKey(RecordTemplateRequest.TemplateGuid))
                                 {
                                     ASP_Logging.LogServerInfo($"Could not update RecordingTemplate with Guid: {RecordTemplateRequest.TemplateGuid} , because it does not exist");
                                     return;
                                 }

                                 ASP_Logging.LogServerInfo($"Updating RecordingTemplate with Guid: {RecordTemplateRequest.TemplateGuid}");

                                 // Unlike Create, the command is not null-checked here, so a null
                                 // command throws at Copy() and ends up in the warning log below.
                                 RecordTemplateManager.UpdateOrAddRecordingTemplate(RecordTemplateRequest.TemplateGuid, RecordTemplateRequest.RecordDataCommand.Copy(), RecordTemplateRequest.Comment);
                                 break;
                         }
                     }
                 }
                 catch (Exception ex)
                 {
                     // Only the exception message is logged, without a stack trace, and the task
                     // still completes normally.
                     ASP_Logging.LogServerWarning($"RecordingTemplate Service: " + ex.Message);
                 }
             });

        }

    }

}
