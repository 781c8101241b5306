/*
 * Runs message commands for the storage slave on a thread-pool task. For a delete command it first
 * asks the client connection to clear the message, and only when that returns zero does it mirror
 * the deletion in the shared local log list. Exceptions inside the task are logged and not
 * rethrown, so the returned task always completes without fault.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using TwinCAT.Analytics.StorageProvider.ASP_Enum;
using TwinCAT.Analytics.StorageProvider.InternalComm;
using TwinCAT.Analytics.StorageProvider.Logger;
using TwinCAT.Analytics.StorageProvider.Payload.Cmd;

namespace TwinCAT.Analytics.StorageProvider.StorageSlave.SubProcess.Services
{
    internal class MessagesService
    {
        internal MessagesService( InternalCommunication_ClientBase internalComm, ObservableCollection<InternalLog> logList, int maxMsgCount )
        {
            InternalComm = internalComm;
            LogList = logList;
            MaxMessageCount = maxMsgCount;
        }

        private InternalCommunication_ClientBase InternalComm { get; }
        private ObservableCollection<InternalLog> LogList { get; }
        /// <summary>
        /// Set once at construction and passed to every clear request; nothing in this class calls
        /// the private setter.
        /// </summary>
        public int MaxMessageCount { get; private set; }

        /// <summary>
        /// Returns the running task at once. A caller that needs the local list updated before it
        /// continues must await this task.
        /// </summary>
        public Task Execute( TcIoTAlySPMessages_Cmd cmd )
        {
            return Task.Run( () =>
            {
                try
                {
                    switch (cmd.Service)
                    {
                        case MessageService.Delete:               //Clear Messages
                            {
                                // The client is asked first so that the local list changes only
                                // after the client side has accepted the deletion.
                                int res = InternalComm.ClearEventMessage( MaxMessageCount, cmd.MessageID );
                                // Locally, ID 0 empties the whole list, and any other ID removes
                                // the entry at ID minus one, matching the 1-based numbering
                                // ProvideMessages sends. For example, ID 3 removes index 2 only if
                                // the list holds at least 3 entries; a larger ID leaves the list
                                // unchanged.
                                if (res == 0)           //due to its only local to the storage slave, its ok without a invoke context here.
                                    if (cmd.MessageID == 0)
                                        LogList.Clear( );
                                    else if ( LogList.Count >= cmd.MessageID )
                                        LogList.RemoveAt( (int) cmd.MessageID -1 );
                            }
                            break;
                        case MessageService.Subscribe:            //Subscribe Messages
                            break;
                        case MessageService.Unsubscribe:          //Unsubscribe Messages
                            break;
                    }
                }
                catch (Exception e)
                {
                    // Catching here stops a failed clear from faulting the task. When the clear
                    // call throws, the local list stays as it was.
                    ASP_Logging.LogServerError( "Message Service: " + e.Message, e.StackTrace );
                }
            } );
        }
    }
}
