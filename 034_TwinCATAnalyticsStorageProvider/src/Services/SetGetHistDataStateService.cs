/*
 * Applies a state change to an active historical stream. The command is parsed, the stream is
 * found by its result topic, and the matching manager call is made: pause, continue, restart, stop
 * or update, each with the command's parameters. The work runs on a worker task inside objectlock,
 * so one service instance handles these commands one at a time. If no stream matches, a warning is
 * logged and nothing changes. Exceptions are logged and not rethrown.
 */
using System;
using System.Security.Cryptography;
using System.Threading.Tasks;
using TwinCAT.Analytics.StorageProvider.ASP_Enum;
using TwinCAT.Analytics.StorageProvider.Helper.Interfaces;
using TwinCAT.Analytics.StorageProvider.Logger;
using TwinCAT.Analytics.StorageProvider.Payload.Cmd;

namespace TwinCAT.Analytics.StorageProvider.Services
{
    internal class SetGetHistDataStateService : IFunctionService
    {
        /// <summary>
        /// Held for parsing, lookup and the state call together, so a lookup cannot interleave with
        /// another command's state change.
        /// </summary>
        private object objectlock = new object();
        internal SetGetHistDataStateService(IHistoricalStreamMan activeHistoricalStreamList, bool crypted = false)
        {
            ActiveHistoricalStreamList = activeHistoricalStreamList;
            Crypted = crypted;
        }

        private IHistoricalStreamMan ActiveHistoricalStreamList { get; }
        private bool Crypted { get; set; }

        public Task Execute(byte[] data)
        {
            return Task.Run(() =>
            {
                try
                {
                    lock (objectlock)
                    {
                        TcIoTAlySPSetGetHistoricalState_Cmd setGetHistoricalStateCommand = new TcIoTAlySPSetGetHistoricalState_Cmd(data);

                        var resultTopic = setGetHistoricalStateCommand.ResultTopic;
                        // The result topic is the key from the command to the stream's Guid; on
                        // failure the out Guid is not used.
                        if (!ActiveHistoricalStreamList.GetHistoricalStreamByResult(resultTopic, out Guid guid))
                        {
                            ASP_Logging.LogServerWarning($"Cannot {setGetHistoricalStateCommand.State.ToString()} historical Stream [{resultTopic}], because it was not found.");
                            return;
                        }

                        // There is no default branch, so a state value outside these five is
                        // ignored without logging.
                        switch (setGetHistoricalStateCommand.State)
                        {
                            case TcIoTAlySPSetGetHistoricalState.Pause:
                                ActiveHistoricalStreamList.PauseHistoricalStream(guid);
                                break;
                            case TcIoTAlySPSetGetHistoricalState.Continue:
                                // MaxSampleCount is narrowed to int by an explicit cast; package
                                // size and send duration pass through unchanged.
                                ActiveHistoricalStreamList.ContinueHistoricalStream(guid, (int)setGetHistoricalStateCommand.MaxSampleCount, setGetHistoricalStateCommand.MaxPackageSize_kb, setGetHistoricalStateCommand.SendDuration_ms);
                                break;
                            case TcIoTAlySPSetGetHistoricalState.Restart:
                                // Restart takes a new start timestamp and a user sample time
                                // instead of the sending limits.
                                ActiveHistoricalStreamList.RestartHistoricalStream(guid, setGetHistoricalStateCommand.RestartTimestamp, setGetHistoricalStateCommand.UserSampleTime);
                                break;
                            case TcIoTAlySPSetGetHistoricalState.Stop:
                                ActiveHistoricalStreamList.StopHistoricalStream(guid);
                                break;
                            case TcIoTAlySPSetGetHistoricalState.Update:
                                // Update takes the same limits as Continue and applies them to the
                                // same Guid.
                                ActiveHistoricalStreamList.HistoricalStream_Update(guid, (int)setGetHistoricalStateCommand.MaxSampleCount, setGetHistoricalStateCommand.MaxPackageSize_kb, setGetHistoricalStateCommand.SendDuration_ms);
                                break;
                        }

                    }

                }
                catch (Exception ex)
                {
                    ASP_Logging.LogServerError("Set State of GetHistoricalData Service: " + ex.Message, ex.StackTrace);
                }
            });

        }
    }

}
