/*
 * Carries out message-management commands for the storage provider. Only the Delete service does
 * work; ReadHistorical, Subscribe and unknown values return without action. A delete first asks
 * the instance server to clear messages at its end, and only when that reports 0 does it remove
 * the matching entries from the shared log collection. The result topic picks the target: an empty
 * topic means server and rule engine messages, a topic with a Slaves segment means one storage
 * slave's messages, and anything else is only logged at debug level. MessageID 0 means all
 * messages of that group; any other value is a 1-based position in the log collection.
 */
using System.Collections.ObjectModel;
using TwinCAT.Analytics.StorageProvider.ASP_Enum;
using TwinCAT.Analytics.StorageProvider.Communication.Server;
using TwinCAT.Analytics.StorageProvider.Logger;
using TwinCAT.Analytics.StorageProvider.Payload.Cmd;

namespace TwinCAT.Analytics.StorageProvider.Services
{
    /// <summary>
    /// Realizes the service which is requested by the Message Service command.
    /// </summary>
    internal class MessageService : IFunctionService
    {
        #region ctl

        /// <summary>
        /// logList is kept by reference, so entries removed here also disappear from the caller's
        /// collection.
        /// </summary>
        internal MessageService(
            ITcAlyStorageProviderInstanceServer instanceServer,
            ObservableCollection<InternalLog> logList,
            int maxMsgCount,
            bool crypted = false)
        {
            InstanceServer = instanceServer;
            LogList = logList;
            MaxMessageCount = maxMsgCount;
            Crypted = crypted;
        }

        #endregion //ctl

        #region prop

        private ITcAlyStorageProviderInstanceServer InstanceServer { get; }
        /// <summary>
        /// Shared log collection whose entries are matched by Category and removed on delete.
        /// </summary>
        private ObservableCollection<InternalLog> LogList { get; }

        /// <summary>
        /// Maximal count of messages which are stored and sendable.
        /// </summary>
        public int MaxMessageCount { get; set; }
        private bool Crypted { get; set; }

        #endregion //prop

        #region met

        public Task Execute(byte[] data)
        {
            return Task.Run(() =>
            {
                try
                {
                    using TcIoTAlySPMessages_Cmd _cmd = new TcIoTAlySPMessages_Cmd(data, false);

                    switch (_cmd.Service)
                    {
                        case ASP_Enum.MessageService.Delete:
                            // The topic is compared with string.Empty, so only an exactly empty
                            // topic selects the server and rule engine branch.
                            if (_cmd.ResultTopic == string.Empty)
                            {
                                // ASP APP Messages (ASP Server Log, Rule Engine Event Log)
                                int _ret = InstanceServer.ClearEventMessage(MaxMessageCount, _cmd.MessageID);
                                // Both clear calls run before their results are checked, so rule
                                // engine messages are cleared even when the server call fails.
                                int _retRE = InstanceServer.ClearRuleEngineEventMessage(MaxMessageCount, _cmd.MessageID);

                                if (_ret == 0 && _retRE == 0)
                                {
                                    if (_cmd.MessageID == 0)
                                    {
                                        // Walking from the end stops RemoveAt from shifting
                                        // entries that have not been checked yet.
                                        for (int i = LogList.Count - 1; i >= 0; i--)
                                        {
                                            if (LogList[i].Category == "ASP_Server" ||
                                                LogList[i].Category == "ASP_Service" ||
                                                LogList[i].Category == "ASP_Distributor" ||
                                                LogList[i].Category == "ASP_RuleEngine")
                                            {
                                                LogList.RemoveAt(i);
                                            }
                                        }
                                        ASP_Logging.LogServerInfo($"Deleted all messages from ASP Server and Rule Engine.");
                                    }
                                    else
                                    {
                                        // MessageID is a 1-based position: with 5 entries, ID 3
                                        // removes LogList[2], while ID 6 removes nothing and the
                                        // info message is still logged.
                                        if (LogList.Count >= _cmd.MessageID)
                                            LogList.RemoveAt((int)(_cmd.MessageID - 1));
                                        ASP_Logging.LogServerInfo($"Deleted message (ID: {_cmd.MessageID}) from Server.");
                                    }
                                }
                                else
                                {
                                    // Nothing is removed locally when either clear call returns
                                    // nonzero; both codes are logged.
                                    ASP_Logging.LogServerWarning($"Error deleting messages. Return of send: {_ret}, {_retRE}");
                                }
                            }
                            else if (_cmd.ResultTopic.Split("/").Contains("Slaves"))
                            {
                                // TwinCAT.Analytics.StorageProvider/000000000001/Slaves/<SlaveGuid>
                                // Storage-Slave Messages (Storage Cleanup, Storage Log)
                                string[] splittedResultTopic = _cmd.ResultTopic.Split("/");
                                // The segment after the first Slaves is taken as the slave ID: for
                                // A/B/Slaves/X, indy is 2 and slaveId is X.
                                int indy = Array.IndexOf(splittedResultTopic, "Slaves");
                                string slaveId;
                                if (indy + 1 < splittedResultTopic.Length)
                                    slaveId = splittedResultTopic[indy + 1];
                                else
                                {
                                    ASP_Logging.LogServerWarning($"Delete Message Command for storage received with invalid ResultTopic: {_cmd.ResultTopic}. SlaveId not found.");
                                    // break leaves the switch, so nothing is cleared when Slaves
                                    // is the last segment.
                                    break;
                                }
                                // Check if the SlaveId is a valid Guid
                                if (Guid.TryParse(slaveId, out Guid sslaveId))
                                {
                                    // The slaveId string itself is passed on; the parsed Guid
                                    // serves only as the format check.
                                    int _ret = InstanceServer.ClearStorageEventMessage(MaxMessageCount, slaveId, _cmd.MessageID);
                                    if (_ret == 0)
                                    {
                                        if (_cmd.MessageID == 0)
                                        {
                                            for (int i = LogList.Count - 1; i >= 0; i--)
                                            {
                                                // Local entries are matched by category prefix only;
                                                // the slave ID plays no part in this filter.
                                                if (LogList[i].Category.StartsWith("ASP_Storage") ||
                                                    LogList[i].Category.StartsWith("ASP_Cleanup"))
                                                {
                                                    if (_cmd.MessageID == 0)
                                                    {
                                                        LogList.RemoveAt(i);
                                                    }
                                                }
                                            }
                                            ASP_Logging.LogServerInfo($"Deleted all messages from Storage with Guid: {slaveId}.");
                                        }
                                        else
                                        {
                                            // Follows the same 1-based positional rule as for
                                            // server messages.
                                            if (LogList.Count >= _cmd.MessageID)
                                                LogList.RemoveAt((int)(_cmd.MessageID - 1));
                                            ASP_Logging.LogServerInfo($"Deleted messages (ID: {_cmd.MessageID}) from Storage with Guid: {slaveId}.");
                                        }
                                    }
                                    else
                                    {
                                        ASP_Logging.LogServerWarning($"Error deleting messages. Return of send: {_ret}");
                                    }
                                }
                                else
                                {
                                    ASP_Logging.LogServerWarning($"Error deleting messages. SlaveId {slaveId} is not a valid Guid.");
                                }
                            }
                            else
                            {
                                // A topic that is neither empty nor contains a Slaves segment
                                // clears nothing.
                                ASP_Logging.LogServerDebug($"Delete Message Command received with invalid ResultTopic: {_cmd.ResultTopic}", "");
                            }
                            break;

                        // ReadHistorical and Subscribe are accepted but perform no action.
                        case ASP_Enum.MessageService.ReadHistorical:
                            break;

                        case ASP_Enum.MessageService.Subscribe:
                            break;

                        default:
                            break;
                    }
                }
                catch (Exception ex)
                {
                    // Decoding and clearing failures end up here; the using declaration still
                    // disposes the command.
                    ASP_Logging.LogServerError($"Message Service: {ex.Message}", ex.StackTrace);
                }
            });
        }

        #endregion //met
    }
}
