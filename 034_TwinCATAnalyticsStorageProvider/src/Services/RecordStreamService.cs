/*
 * Turns a record-data command into an action on the recording manager or the auto-start handler.
 * Start begins a recording at once with the command's storage, topic, recorder, symbols, ring
 * buffer, duration and pipeline settings. AutoStart only registers the command with the auto-start
 * handler. Stop and AutoStartCancel both stop the matching recording, and AutoStartCancel then
 * drops the auto-start entry as well. Other modes do nothing, and exceptions are logged instead of
 * returned.
 */
using TwinCAT.Analytics.StorageProvider.ASP_Enum;
using TwinCAT.Analytics.StorageProvider.Helper.Interfaces;
using TwinCAT.Analytics.StorageProvider.Logger;
using TwinCAT.Analytics.StorageProvider.Payload.Cmd;
using TwinCAT.Analytics.StorageProvider.StorageHandler.Helper;

namespace TwinCAT.Analytics.StorageProvider.Services
{
    internal class RecordStreamService : IFunctionService
    {
        #region ctl

        internal RecordStreamService(
            IRecordDataMan recordDataMng,
            AutoStartRecordingHandler autoStartHdl,
            bool crypted = false
            )
        {
            RecordDataMng = recordDataMng;
            AutoStartHdl = autoStartHdl;
            Crypted = crypted;
        }

        #endregion //ctl

        #region prop

        private IRecordDataMan RecordDataMng { get; }
        private AutoStartRecordingHandler AutoStartHdl { get; }

        private bool Crypted { get; set; }

        #endregion //prop

        #region met

        public Task Execute(byte[] data)
        {
            return Task.Run(() =>
            {
                try
                {
                    TcIoTAlySPRecordData_Cmd _cmd = new(data, false);
                    switch (_cmd.Recording)
                    {
                        case RecordMode.Start:

                            // The command itself is passed along with its fields; crypted is
                            // always false here and pipelineMetaData is null, whatever the Crypted
                            // property holds.
                            RecordDataMng.StartRecordData(_cmd,
                                                            _cmd.Recording,
                                                            _cmd.Storage,
                                                            _cmd.Topic,
                                                            _cmd.Recorder,
                                                            _cmd.RecorderAlias,
                                                            _cmd.RecordName,
                                                            _cmd.Alias,
                                                            _cmd.Mode,
                                                            _cmd.Symbols,
                                                            _cmd.SymbolLayout,
                                                            _cmd.RingBuffer,
                                                            _cmd.RingBufferParameter,
                                                            _cmd.Duration,
                                                            _cmd.DurationMode,
                                                            pipeline: _cmd.Pipeline,
                                                            subBroker: _cmd.SubBroker,
                                                            crypted: false,
                                                            pipelineMetaData: null);
                            break;

                        case RecordMode.AutoStart:
                            // This branch only hands the command to the auto-start handler and
                            // does not call StartRecordData.
                            AutoStartHdl.AddAutoStartRecording(_cmd);
                            break;

                        case RecordMode.Stop:
                        // The two modes share the stop call and differ only in the check below.
                        case RecordMode.AutoStartCancel:

                            RecordDataMng.StopRecordData(_cmd,
                                                            _cmd.Storage,
                                                            _cmd.Topic,
                                                            _cmd.Recorder,
                                                            _cmd.SymbolLayout,
                                                            _cmd.Alias,
                                                            _cmd.RecordName);

                            // The entry is removed after the stop; if StopRecordData throws, the
                            // catch is reached first and the auto-start entry stays registered.
                            if (_cmd.Recording == RecordMode.AutoStartCancel)
                            {
                                AutoStartHdl.DeleteAutoStartRecording(_cmd);
                            }

                            break;
                        // Unknown record modes are ignored without a log entry.
                        default:
                            break;
                    }
                }
                catch (Exception ex)
                {
                    // Errors from decoding or from either handler end here, together with their
                    // stack trace.
                    ASP_Logging.LogServerError($"RecordData Execute: {ex.Message}", ex.StackTrace);
                }
            });
        }

        #endregion //met
    }
}
