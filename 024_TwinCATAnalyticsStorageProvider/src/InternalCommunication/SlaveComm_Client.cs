using System;
using System.Collections.Generic;
using System.Linq;
using TwinCAT.Analytics.StorageProvider;
using TwinCAT.Analytics.StorageProvider.Payload;
using TwinCAT.Analytics.StorageProvider.Payload.Cmd;
using TwinCAT.Analytics.StorageProvider.Payload.Desc;
using TwinCAT.Analytics.StorageProvider.Info;
using TwinCAT.Analytics.StorageProvider.Info.Statistics;

using TwinCAT.Analytics.StorageProvider.InternalCommunication.EvtArgs;
using TwinCAT.IoT.Definition;
using TwinCAT.Analytics.StorageProvider.Settings;
using TwinCAT.Analytics.StorageProvider.Logger;
using TwinCAT.Analytics.StorageProvider.InternalComm.Helper;

using static TwinCAT.Analytics.StorageProvider.InternalComm.Helper.Enums;
using static TwinCAT.Analytics.StorageProvider.InternalComm.Helper.InternalComm_Enums;
using static TwinCAT.Analytics.StorageProvider.Settings.ProviderSetting;
using TwinCAT.Analytics.StorageProvider.InternalCommunication.Helper.CommandInputs;
using TwinCAT.Analytics.StorageProvider.InternalComm.Communication_Base;
using TwinCAT.Analytics.StorageProvider.InternalComm;
using TwinCAT.Analytics.StorageProvider.InternalComm.CleanupCommunication;



namespace TwinCAT.Analytics.StorageProvider.InternalCommunication
{
    /// <summary>
    /// class that holds the communication abilities for the server (is the slave and gets information from the master communication client)
    /// </summary>
    public abstract class SlaveComm_Client : InternalCommunication_ClientBase
    {
        #region Send
        //--------------------------------------
        // Send
        //--------------------------------------
        /// <summary>
        /// Function which will create an instance of the cleanup communication
        /// </summary>
        public abstract CleanupComm_Server CreateCleanupCommunication(Guid storageGuid);


        /// <summary>
        /// Function that will describe the record data
        /// </summary>
        /// <param name="recordList"></param>
        /// <param name="updateType"></param>
        public abstract int SendRecordDataDescription(List<TcIoTAlySPRecordData_Desc.Record> recordList, RecordDataUpdateType updateType);



        /// <summary>
        /// function which will send the active historical streams description
        /// </summary>
        /// <param name="activeHistStreamList"></param>
        public abstract int SendActiveHistoricalStreamDescription(List<HistoricalStream> activeHistStreamList);

        /// <summary>
        /// Function which creates the description of the device (used in to create the hold device (meta data))
        /// </summary>
        /// <param name="index"></param>
        /// <param name="devDesc"></param>
        public abstract int SendDeviceDescription(long index, ITcIoTDevice_Desc devDesc);


        /// <summary>
        /// Function which creates the description of the stream (used in to create the hold stream (meta data))
        /// </summary>
        /// <param name="index"></param>
        /// <param name="desc"></param>
        public abstract int SendStreamDescription(long index, TcIoTAlySPHistoricalStream_Desc desc);



        /// <summary>
        /// delete the corresponding historical stream cause it is no longer needed.
        /// </summary>
        /// <param name="index"></param>
        public abstract int DeleteHistoricalStream(long index);



        /// <summary>
        /// delete the corresponding stream symbol info for the stream with the spec. index
        /// </summary>
        /// <param name="index"></param>
        public abstract int DeleteStreamSymbolInfo(long index);


        /// <summary>
        /// delete the corresponding device descr. for the stream with the spec. index
        /// </summary>
        /// <param name="index"></param>
        public abstract int DeleteDeviceDescription(long index);


        /// <summary>
        /// delete the corresponding stream descr. for the  stream with the spec. index
        /// </summary>
        /// <param name="index"></param>
        public abstract int DeleteStreamDescription(long index);




        /// <summary>
        /// Function which creates the description of the symbol info
        /// </summary>
        /// <param name="index"></param>
        /// <param name="symbolInfo"></param>
        public abstract int SendStreamSymbolInfo(long index, byte[] symbolInfo);



        /// <summary>
        /// Function which creates the description of the database statistic
        /// </summary>
        /// <param name="spTempStatistic"></param>
        public abstract int SendStatistic(SlaveStatisticInfo spTempStatistic);

        #endregion

        /// <summary>
        /// Function that will create a communication with a spec. type
        /// </summary>
        /// <param name="communicationType"></param>
        public static SlaveComm_Client? GetCommunication(Guid storageGuid, DebugLogmodes logMode, CommunicationType communicationType = CommunicationType.InternalMQTTBroker)
        {
            // Resolves the concrete client through the shared base factory, with the internal MQTT
            // broker as the default transport. A null result has to be handled by the caller.
            return InternalCommunication_ClientBase.GetCommunication<SlaveComm_Client>(storageGuid, logMode, communicationType);
        }

        #region Events

        /// <summary>
        /// Event arg when information where send to the server
        /// </summary>
        public event EventHandler<InfoEventArgs>? InfoReceived;


        /// <summary>
        /// Event arg when a record stream command is send to the server
        /// </summary>
        public event EventHandler<RecordingCmdEventArgs>? RecordStreamCmdReceived;



        /// <summary>
        /// Event arg when a get historical stream command is send to the server
        /// </summary>
        public event EventHandler<GetHistoricalStreamEventArgs>? GetHistStreamCmdReceived;


        /// <summary>
        /// Event arg when a change historical stream state command is send to the server
        /// </summary>
        public event EventHandler<ChangeHistoricalStreamStateEventArgs>? ChangeHistStreamStateCmdReceived;


        /// <summary>
        /// Event arg when a cancel historical stream command is send to the server
        /// </summary>
        public event EventHandler<CancelHistoricalStreamEventArgs>? CancelHistStreamCmdReceived;


        /// <summary>
        /// Event arg when a restart historical stream command is send to the server
        /// </summary>
        public event EventHandler<RestartHistoricalStreamEventArgs>? RestartHistStreamCmdReceived;


        /// <summary>
        /// Event arg when a historical stream will be changed on the server
        /// </summary>
        public event EventHandler<ChangeHistoricalStreamEventArgs>? ChangeHistStreamCmdReceived;


        /// <summary>
        /// Event arg when a delete records command is send to the server
        /// </summary>
        public event EventHandler<DeleteRecordsEventArgs>? DeleteRecordsCmdReceived;

        /// <summary>
        /// Event arg when a record control command is send to the server
        /// </summary>
        public event EventHandler<ControlRecordingCmdEventArgs>? ControlRecordsCmdReceived;




        /// <summary>
        /// Event arg when a delete command for an historical recording was send to the server
        /// </summary>
        public event EventHandler<DeleteHistoricalRecordingEventArgs>? DeleteHistoricalRecordingCmdReceived;




        /// <summary>
        /// Event arg when a reload command for historical streams was send to the server
        /// </summary>
        public event EventHandler<ReloadHistoricalStreamsEventArgs>? ReloadHistStreamsCmdReceived;




        /// <summary>
        /// Event when a Set Historical Properties command was received
        /// </summary>
        public event EventHandler<SetHistoricalPropertiesEventArgs>? SetHistoricalPropertiesCmdReceived;


        #endregion

        #region On Event Reached


        /// <summary>
        /// Function which raises the info received event.
        /// </summary>
        protected void OnInfoReceived(object sender, byte[] data)
        {
            // The null-conditional invoke makes raising the event a no-op when nothing is
            // subscribed. The byte array goes to the event args as it was received.
            InfoReceived?.Invoke(sender, new InfoEventArgs(data));
        }




        /// <summary>
        /// Function which raises the record stream command event.
        /// </summary>
        protected void OnRecordStreamCmdReceived(object sender, TcIoTAlySPRecordData_Cmd cmd, string commSettings, Guid recordDataGuid, TcIoTAlySPRecordSourceMetadata? sourceMetadata = null)
        {
            // The source metadata stays null when the command carried none. Handlers must accept a
            // null value there.
            RecordStreamCmdReceived?.Invoke(sender, new RecordingCmdEventArgs(cmd, commSettings, recordDataGuid, sourceMetadata));
        }



        /// <summary>
        /// Function which raises the delete records command event.
        /// </summary>
        protected void OnDeleteRecordsCmdReceived(object sender, List<long> recordIDs)
        {
            // The record ID list is passed through to the event args without any checks. An empty
            // or duplicated list reaches the handlers unchanged.
            DeleteRecordsCmdReceived?.Invoke(sender, new DeleteRecordsEventArgs(recordIDs));
        }




        /// <summary>
        /// Function which raises the record control command event.
        /// </summary>
        protected void OnRecordControlCmdReceived(object sender, RecordControlTypes type)
        {
            ControlRecordsCmdReceived?.Invoke(sender, new ControlRecordingCmdEventArgs(type));
        }




        /// <summary>
        /// Function which raises the reload hist streams command event.
        /// </summary>
        protected void OnReloadHistStreamsCmdReceived(object sender, bool all, long historicalRecordingID_Storage)
        {
            // When all is true, historicalRecordingID_Storage is still forwarded. Handlers decide
            // whether that ID is used.
            ReloadHistStreamsCmdReceived?.Invoke(sender, new ReloadHistoricalStreamsEventArgs(all: all, historicalRecordingID_Storage: historicalRecordingID_Storage));
        }



        /// <summary>
        /// Function which raises the get hist stream command event.
        /// </summary>
        protected void OnGetHistStreamCmdReceived(object sender, GetHistoricalStreamInput getHistoricalStreamInput, Guid globalActiveHistStreamGuid)
        {
            // The global active stream guid travels with the input so handlers can tie the started
            // stream to the master's record of it.
            GetHistStreamCmdReceived?.Invoke(sender, new GetHistoricalStreamEventArgs(getHistoricalStreamInput, globalActiveHistStreamGuid));
        }




        /// <summary>
        /// Function which raises the change hist stream state command event.
        /// </summary>
        protected void OnChangeHistStreamStateCmdReceived(object sender, HistoricalStreamStates state, string resultTopic)
        {
            // The result topic tells handlers which running historical stream the state change
            // applies to.
            ChangeHistStreamStateCmdReceived?.Invoke(sender, new ChangeHistoricalStreamStateEventArgs(state, resultTopic));
        }




        /// <summary>
        /// Function which raises the cancel hist stream command event.
        /// </summary>
        protected void OnCancelHistStreamCmdReceived(object sender, CancelTypes type, string resultTopic)
        {
            // The cancel type and result topic are forwarded together. Handlers interpret how the
            // topic relates to the cancel type.
            CancelHistStreamCmdReceived?.Invoke(sender, new CancelHistoricalStreamEventArgs(type, resultTopic));
        }






        /// <summary>
        /// Function which raises the restart hist stream command event.
        /// </summary>
        protected void OnRestartHistStreamCmdReceived(object sender, string resultTopic, long restartTimeStamp, long userSampleTime )
        {
            // The restart timestamp and user sample time are forwarded untouched. Any range checks
            // are left to the handlers.
            RestartHistStreamCmdReceived?.Invoke(sender, new RestartHistoricalStreamEventArgs( resultTopic, restartTimeStamp, userSampleTime));
        }




        /// <summary>
        /// Function which raises the change hist stream command event.
        /// </summary>
        protected void OnChangeHistStreamCmdReceived(object sender, string topic, int MaxSmplCnt, int MaxPkgSize_kb, int SendDur_ms)
        {
            // The sample count, package size in kilobytes and send duration in milliseconds are
            // not validated here. Zero or negative values reach the handlers as given.
            ChangeHistStreamCmdReceived?.Invoke(sender, new ChangeHistoricalStreamEventArgs(topic, MaxSmplCnt, MaxPkgSize_kb, SendDur_ms));
        }



        /// <summary>
        /// Function which raises the delete historical recording command event.
        /// </summary>
        protected void OnDeleteHistoricalRecordingCmdReceived(object sender, long historicalRecordingID_Storage)
        {
            // Only the storage-side recording ID is carried. Handlers resolve everything else from
            // that ID.
            DeleteHistoricalRecordingCmdReceived?.Invoke(sender, new DeleteHistoricalRecordingEventArgs(historicalRecordingID_Storage));
        }

        /// <summary>
        /// Raise Set Historical Properties event
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="cmd"></param>
        protected void OnSetHistoricalPropertiesCmdReceived(object sender, TcIoTAlySPSetHistoricalProperties_Cmd cmd)
        {
            // The same command object goes into the event args.
            SetHistoricalPropertiesCmdReceived?.Invoke(sender, new SetHistoricalPropertiesEventArgs(cmd));
        }


        #endregion
    }



    /// <summary>
    /// class that holds the communication abilities for the server (is the slave and gets information from the master communication client)
    /// </summary>
    public abstract class SlaveComm_Server : InternalCommunication_ServerBase
    {

        #region send

        /// <summary>
        /// Send the start command for the historical stream
        /// </summary>
        /// <param name="getHistoricalStreamInput"></param>
        /// <param name="globalActiveHistStreamGuid"></param>
        public abstract void SendStartHistoricalData(GetHistoricalStreamInput getHistoricalStreamInput, Guid globalActiveHistStreamGuid);


        /// <summary>
        /// Send the stop command for the historical - stream to the client
        /// </summary>
        /// <param name="resultTopic"></param>
        public abstract void SendStopHistoricalStream(string resultTopic);



        /// <summary>
        /// Send the cancel command for the historical - stream to the client
        /// </summary>
        /// <param name="resultTopic"></param>
        public abstract void SendCancelHistoricalStream(string resultTopic);

        /// <summary>
        /// Send the cancel all command for all - stream to the client
        /// </summary>
        public abstract void SendCancelAllHistoricalStream();



        /// <summary>
        /// Send the pause command for the historical - stream to the client
        /// </summary>
        /// <param name="resultTopic"></param>
        public abstract void SendPauseHistoricalStream(string resultTopic);




        /// <summary>
        /// Send the continue command for the historical - stream to the client
        /// </summary>
        /// <param name="resultTopic"></param>
        public abstract void SendContinueHistoricalStream(string resultTopic);



        /// <summary>
        /// Send the restart command for the historical - stream to the client
        /// </summary>
        /// <param name="resultTopic"></param>
        public abstract void SendRestartHistoricalStream(string resultTopic, long restartTimeStamp, long userSampleTime);






        /// <summary>
        /// Send the change command for the historical - stream to the client
        /// </summary>
        /// <param name="topic"></param>
        public abstract void SendChangeHistoricalData(string topic, int maxSmplCnt, int maxPkgSize_kb, int sendDur_ms);




        /// <summary>
        /// Send the start command for the recording of data
        /// </summary>
        /// <param name="cmd"></param>
        /// <param name="commSettings"></param>
        /// <param name="recordDataGuid"></param>
        /// <param name="sourceMetadata"></param>
        public abstract void SendStartRecordData(TcIoTAlySPRecordData_Cmd cmd, string commSettings, Guid recordDataGuid, TcIoTAlySPRecordSourceMetadata? sourceMetadata = null);





        /// <summary>
        /// Send the stop command for the recording of data
        /// </summary>
        /// <param name="cmd"></param>
        /// <param name="recordDataGuid"></param>
        public abstract void SendStopRecordData(TcIoTAlySPRecordData_Cmd cmd, Guid recordDataGuid);





        /// <summary>
        /// Send the update command for the recording of data
        /// </summary>
        /// <param name="cmd"></param>
        /// <param name="recordDataGuid"></param>
        public abstract void SendUpdateRecordData(TcIoTAlySPRecordData_Cmd cmd, Guid recordDataGuid);




        /// <summary>
        /// Send the cancel all command to stop all records
        /// </summary>
        public abstract void SendCancelAllRecordData();




        /// <summary>
        /// Send the reload command for one hist stream
        /// </summary>
        /// <param name="historicalRecordingID_Storage"></param>
        public abstract void SendReloadHistStreamDesc(long historicalRecordingID_Storage);

        /// <summary>
        /// Send the set historical property command for one hist stream or all hist streams
        /// </summary>
        /// <param name="cmd"></param>
        public abstract void SendSetHistoricalProperties(TcIoTAlySPSetHistoricalProperties_Cmd cmd);





        /// <summary>
        /// Send the delte hist stream command for one hist stream
        /// </summary>
        /// <param name="historicalRecordingID_Storage"></param>
        public abstract void SendDeleteHistoricalStream(long historicalRecordingID_Storage);




        /// <summary>
        /// Send the delete records command
        /// </summary>
        /// <param name="recordIDs"></param>
        public abstract void SendDeleteRecords(List<long> recordIDs);




        #endregion


        /// <summary>
        /// Cleans up the communication
        /// </summary>
        public abstract void CleanCommunication();


        /// <summary>
        /// The storage guid and log mode are handed to the server base, so each server instance
        /// belongs to one storage.
        /// </summary>
        protected SlaveComm_Server(Guid storageGuid, DebugLogmodes logmode) : base(storageGuid, logmode)
        {
        }



        #region Events


        /// <summary>
        /// Event arg for when a historical stream description was received
        /// </summary>
        public event EventHandler<HistoricalStreamDescEventArgs>? ReceivedHistStreamDesc;



        /// <summary>
        /// Event arg for when a stream description was received
        /// </summary>
        public event EventHandler<StreamDescEventArgs>? ReceivedStreamDesc;




        /// <summary>
        /// Event arg for when a stream symbol info was received
        /// </summary>
        public event EventHandler<StreamSymbolInfoEventArgs>? ReceivedStreamSymbolInfo;




        /// <summary>
        /// Event arg for when a new active record got detected
        /// </summary>
        public event EventHandler<ActiveRecordingsEventArgs>? ReceivedactiveRecordings;



        /// <summary>
        /// Event arg for when statstic from storage writer was getting received
        /// </summary>
        public event EventHandler<StorageStatisticsEventArgs>? ReceivedStorageStatistics;







        /// <summary>
        /// Event arg for when a message from storage writer was getting received
        /// </summary>
        public event EventHandler<StorageMessageEventArgs>? ReceivedStorageMessage;



        /// <summary>
        /// Event arg for when activehistorical stream was getting received
        /// </summary>
        public event EventHandler<ActivehistoricalStreamEventArgs>? ReceivedActiveHistoricalStream;



        #endregion



        #region On event reached


        /// <summary>
        /// Function which raises the received hist stream description event.
        /// </summary>
        protected void OnReceivedHistStreamDesc(object sender, HistoricalStreamDescEventArgs args)
        {
            // A null args value is replaced by a placeholder with ID -1, so subscribers never
            // receive null args. They must treat -1 as "no description".
            ReceivedHistStreamDesc?.Invoke(sender, args is null ? new HistoricalStreamDescEventArgs(-1) : args);
        }




        /// <summary>
        /// Function which raises the received stream description event.
        /// </summary>
        protected void OnReceivedStreamDesc(object sender, StreamDescEventArgs args)
        {
            // As with the historical description, null args become an empty args object with ID
            // -1.
            ReceivedStreamDesc?.Invoke(sender, args is null ? new StreamDescEventArgs(-1) : args);
        }






        /// <summary>
        /// Function which raises the received stream symbol info event.
        /// </summary>
        protected void OnReceivedStreamSymbolInfo(object sender, StreamSymbolInfoEventArgs args)
        {
            // Null args become an empty args object with ID -1. Subscribers should check for that
            // value before using any symbol data.
            ReceivedStreamSymbolInfo?.Invoke(sender, args is null ? new StreamSymbolInfoEventArgs(-1) : args);
        }






        /// <summary>
        /// Function which raises the received active recordings event.
        /// </summary>
        protected void OnReceivedactiveRecordings(object sender, ActiveRecordingsEventArgs args)
        {
            // Null args are replaced by default-constructed args, so subscribers always get an
            // object.
            ReceivedactiveRecordings?.Invoke(sender, args is null ? new ActiveRecordingsEventArgs() : args);
        }



        /// <summary>
        /// Function which raises the received storage statistics event.
        /// </summary>
        protected void OnReceivedStorageStatistics(object sender, StorageStatisticsEventArgs args)
        {
            // The empty StorageStatisticsEventArgs sets IsEmpty to true and leaves SlaveStat null.
            // Subscribers should check IsEmpty before reading the statistic.
            ReceivedStorageStatistics?.Invoke(sender, args is null ? new StorageStatisticsEventArgs() : args);
        }






        /// <summary>
        /// Function which raises the received storage message event.
        /// </summary>
        protected void OnReceivedStorageMessage(object sender, StorageMessageEventArgs args)
        {
            // The empty replacement has MsgID -1, IsEmpty set to true and a null Message.
            ReceivedStorageMessage?.Invoke(sender, args is null ? new StorageMessageEventArgs(-1) : args);
        }







        /// <summary>
        /// Function which raises the received active historical stream event.
        /// </summary>
        protected void OnReceivedActiveHistoricalStream(object sender, ActivehistoricalStreamEventArgs args)
        {
            // Null args are replaced by default-constructed args, so subscribers always get an
            // object.
            ReceivedActiveHistoricalStream?.Invoke(sender, args is null ? new ActivehistoricalStreamEventArgs() : args);
        }

        #endregion
    }

}
