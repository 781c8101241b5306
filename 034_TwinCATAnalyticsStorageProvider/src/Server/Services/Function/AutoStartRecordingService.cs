/*
 * Decodes an auto-start recording command from raw bytes and forwards it to the
 * AutoStartRecordingHandler passed in at construction as a create, delete or update. Execute does
 * the work on a thread-pool task, and the payload's type chooses the handler call: Create passes
 * the whole payload, while Delete and Update pass the payload's Guid. Exceptions from parsing or
 * from the handler are logged inside the task rather than rethrown to the caller.
 */
using System;
using System.Threading.Tasks;
using TwinCAT.Analytics.StorageProvider.Logger;
using TwinCAT.Analytics.StorageProvider.Payload.Cmd;
using TwinCAT.Analytics.StorageProvider.Services;
using TwinCAT.Analytics.StorageProvider.StorageHandler.Helper;
namespace TwinCAT.Analytics.StorageProvider.Server.Services.Function
{
    internal class AutoStartRecordingService : IFunctionService
    {
        internal AutoStartRecordingService(AutoStartRecordingHandler autoStartHandler)
        {
            AutoStartHandler = autoStartHandler;
        }

        AutoStartRecordingHandler AutoStartHandler { get; }

        public Task Execute(byte[] data)
        {
            return Task.Run(() =>
            {
                try
                {
                    TcIoTAlySPAutoStartRecording_Cmd autoStartPayload = new TcIoTAlySPAutoStartRecording_Cmd(data);
                    // A type matching none of the three cases falls through with no handler call
                    // and no log entry.
                    switch (autoStartPayload.AutoStartType)
                    {
                        case ASP_Enum.RecordingTemplateCmdType.Create:
                            {
                                ASP_Logging.LogServerInfo($"Adding AutoStart Recording [{autoStartPayload.Cmd.Alias}]");
                                AutoStartHandler.AddAutoStartRecording(autoStartPayload);
                                break;
                            }
                        case ASP_Enum.RecordingTemplateCmdType.Delete:
                            {
                                ASP_Logging.LogServerInfo($"Deleting AutoStart Recording with Guid: {autoStartPayload.AutoStartGuid}");
                                AutoStartHandler.DeleteAutoStartRecording(autoStartPayload.AutoStartGuid);
                                break;
                            }
                        case ASP_Enum.RecordingTemplateCmdType.Update:
                            {
                                ASP_Logging.LogServerInfo($"Updating AutoStart Recording with Guid: {autoStartPayload.AutoStartGuid}");
                                // Update passes only the embedded command alongside the Guid,
                                // whereas Create hands over the entire decoded payload.
                                AutoStartHandler.UpdateAutoStartRecording(autoStartPayload.AutoStartGuid, autoStartPayload.Cmd);
                                break;
                            }
                    }
                }
                catch (Exception ex)
                {
                    // Only the exception message is logged here, without the stack trace, and the
                    // task then completes normally.
                    ASP_Logging.LogServerError($"AutoStart Service: {ex.Message}");
                }
            });
        }
    }
}
