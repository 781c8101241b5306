/*
 * Mirrors the storage slave's shared log list to the connected client. Start hooks connection and
 * collection events and pushes the whole list, and after that each added or replaced entry is sent
 * as it appears. Every message goes out numbered from 1 by its list position, the same numbering
 * MessagesService uses when deleting. One lock serializes the full resend and the live sends so
 * their client calls do not interleave, and a closed connection is reported through ProviderError
 * as non-fatal.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using TwinCAT.Analytics.StorageProvider.InternalComm;
using TwinCAT.Analytics.StorageProvider.Logger;
using TwinCAT.Analytics.StorageProvider.StorageSlave.Services.Helper;

namespace TwinCAT.Analytics.StorageProvider.StorageSlave.SubProcess.Services
{
    public class ProvideMessages : IProviderService
    {
        /// <summary>
        /// Guards both SendAll and LogList_CollectionChanged, so an entry added during a full
        /// resend waits until that resend finishes.
        /// </summary>
        private readonly Object lockSend = new Object( );

        public ProvideMessages( InternalCommunication_ClientBase internalComm, ObservableCollection<InternalLog> logList )
        {
            InternalComm = internalComm;
            LogList = logList;
        }

        private InternalCommunication_ClientBase InternalComm { get; }
        private ObservableCollection<InternalLog> LogList { get; }

        public event EventHandler<SlaveProviderErrorEventArgs> ProviderError;

        /// <summary>
        /// The handlers are attached before the first SendAll. An entry added while the snapshot is
        /// being sent is therefore still delivered live once the lock is released.
        /// </summary>
        public void Start( )
        {
            InternalComm.ConnectionEstablished += Communication_ConnectionEstablished;
            InternalComm.ConnectionClosed += Communication_ConnectionClosed;
            LogList.CollectionChanged += LogList_CollectionChanged;

            SendAll( );
        }

        /// <summary>
        /// Detaches the same three handlers that Start attached. Pair each Start with exactly one
        /// Stop, because attaching twice would send each new entry twice.
        /// </summary>
        public void Stop( )
        {
            InternalComm.ConnectionEstablished -= Communication_ConnectionEstablished;
            InternalComm.ConnectionClosed -= Communication_ConnectionClosed;
            LogList.CollectionChanged -= LogList_CollectionChanged;
        }

        /// <summary>
        /// Resends the entire current list under the same lock that Start uses.
        /// </summary>
        public void Reload( )
        {
            SendAll( );
        }

        private void SendAll( )
        {
            lock (lockSend)
            {
                try
                {
                    // Copying the collection gives a fixed snapshot, so entries added during the
                    // loop do not shift this pass's count or positions.
                    List<InternalLog> list = LogList.ToList( );
                    int errCnt = 0;
                    for (int i = 0; i < list.Count; i++)
                    {
                        if (SendEvtMsg( i +1, list[i] ) != 0)       //send to client .. indexing of messages starts at 1
                            errCnt++;
                        // With the default limit of 10, the loop stops at the eleventh failure.
                        // Because SendEvtMsg returns -1 when disconnected, a closed connection
                        // ends the pass after 11 entries.
                        if (errCnt > IProviderService.MaxSendFailures_Default)   //no point continuing if client is not receiving
                            break;
                    }
                    // Logs an error when the pass was cut short and a warning when some sends
                    // failed but every entry was tried. For example, 3 failures out of 50 entries
                    // are logged as 3/50.
                    if (errCnt > IProviderService.MaxSendFailures_Default)
                        ASP_Logging.LogStorageError( $"ProvideMessages SendAll cancelled, after {errCnt} messages failed to send" );
                    else if (errCnt > 0)
                        ASP_Logging.LogStorageWarning( $"ProvideMessages SendAll: {errCnt}/{list.Count} messages failed to send");
                }
                catch (Exception e)
                {
                    ASP_Logging.LogStorageError( "ProvideMessages SendAll Exception: " + e.Message );
                }
            }          
        }

        /// <summary>
        /// Returns the client's result, where 0 means the message was sent. A missing connection or
        /// an exception both return -1, so callers count either as a failure.
        /// </summary>
        private int SendEvtMsg( int idx, InternalLog log )
        {
            try
            {
                if (InternalComm.Connected)
                {
                    var internalSev = InternalSeverityMapper.ToInternalSeverity( log._Severity );
                    // The cast to uint is safe here because both callers pass positions that start
                    // at 1.
                    int result = InternalComm.sendMessage( (uint)idx, internalSev, log.Timestamp, log.Message );
                    if (result != 0)
                        ASP_Logging.LogStorageError( $"ProvideMessages: sendMessage failed with result={result}, idx={idx}, Message='{log.Message}'" );
                    return result;
                }
                return -1;
            }
            catch (Exception e)
            {
                ASP_Logging.LogServerError( "TwinCAT Analytics StorageProvider: " + e.Message, e.StackTrace );
                return -1;
            }
        }

        private void LogList_CollectionChanged( object sender, NotifyCollectionChangedEventArgs e )
        {
            // Only additions and replacements are sent; removals, moves and resets send nothing
            // from here.
            if (e.Action == NotifyCollectionChangedAction.Add ||
                    e.Action == NotifyCollectionChangedAction.Replace)
            {
                lock (lockSend)
                {
                    // NewStartingIndex is zero-based, so an entry added at index 4 goes out as
                    // message 5, the same number SendAll would give it.
                    int idx = e.NewStartingIndex + 1;        //indexing of messages starts at 1
                    foreach (InternalLog item in e.NewItems)
                    {
                        // The result is not checked, so a failed live send is neither counted nor
                        // retried.
                        SendEvtMsg( idx, item );                 //send to client .. overflow is not possible as this is just a service for 'live' events
                        idx++;
                    }
                }
            }
        }

        private void Communication_ConnectionEstablished( object sender, EventArgs e )
        {
            ASP_Logging.LogServerDebug( "TwinCAT Analytics StorageProvider: Provide Messages => Connection Established" );
        }

        private void Communication_ConnectionClosed( object sender, EventArgs e )
        {
            // Reports a non-fatal error under the name ProvideMessages. The handlers stay
            // attached, and each later send checks Connected again.
            OnProviderError( "CommunicationClosed", false );
        }

        private void OnProviderError( string msg, bool fatal )
        {
            // Runs the handlers synchronously on the thread that raised ConnectionClosed; if no
            // handler is attached, nothing happens.
            ProviderError?.Invoke( this, new SlaveProviderErrorEventArgs( "ProvideMessages", msg, fatal ) );
        }
    }
}
