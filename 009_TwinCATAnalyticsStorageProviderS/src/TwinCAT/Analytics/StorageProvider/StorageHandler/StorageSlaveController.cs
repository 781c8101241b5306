/*
 * Defines the common base for a storage slave. Derived classes implement starting and stopping of
 * recordings and historical streams, while this base keeps the slave's settings, status and
 * statistics and turns notifications from the derived code into public events. Derived code calls
 * the protected On helpers, and most of them stamp the event with the storage GUID read from a
 * freshly built slave descriptor. Status and message changes go through SetSlaveState, which
 * raises SlaveStateChanged only when something actually differs. The settings object is adopted
 * once and then updated field by field, so anyone holding the first reference sees later edits.
 */
namespace TwinCAT.Analytics.StorageProvider.StorageHandler
{
    using System;
    using System.Collections.Generic;
    using Logging;
    using TwinCAT.Analytics.StorageProvider;
    using TwinCAT.Analytics.StorageProvider.ASP_Enum;
    using TwinCAT.Analytics.StorageProvider.Info;
    using TwinCAT.Analytics.StorageProvider.Info.Statistics;
    using TwinCAT.Analytics.StorageProvider.InternalComm;
    using TwinCAT.Analytics.StorageProvider.InternalComm.Helper.Enums;
    using TwinCAT.Analytics.StorageProvider.InternalCommunication;
    using TwinCAT.Analytics.StorageProvider.Logger;
    using TwinCAT.Analytics.StorageProvider.Payload.Cmd;
    using TwinCAT.Analytics.StorageProvider.Payload.Desc;
    using TwinCAT.Analytics.StorageProvider.Settings;
    using TwinCAT.Analytics.StorageProvider.StorageSlave.EvtArgs;
    using TwinCAT.IoT.Definition;

    public abstract class StorageSlaveController
    {
        /// <summary>
        /// Stays null until the first non-null assignment through SlvSettings; after that the same
        /// instance is kept and mutated rather than replaced.
        /// </summary>
        private SlaveSettings_WithType _SlvSettings = null;
        /// <summary>
        /// Starts as Disconnected and is changed only through SetSlaveState, so every change can
        /// raise SlaveStateChanged.
        /// </summary>
        private SlaveStatus _slaveState;
        private string _statusMessage = "";

        public abstract string StorageSlaveType { get; }

        public abstract bool Online { get; }

        public abstract Dictionary<string, string> AdditionalInformation { get; }

        public abstract AlySPStorageSlaveStatisticInfo StrgSlvStatisticInfo { get; }

        public abstract Dictionary<long, TcIoTAlySPHistoricalStream_Desc> HistStreamDescs { get; }

        public abstract void Start();

        public abstract void Stop();

        public abstract void StartRecordData(Guid recordDataGuid, string topic, Guid recorder, string recorderAlias, string recordName, string alias, SymbolMode symMode, List<HistoricalSymbol> symbols, Guid symLayout, RingBufferMode ringBfrMode, int ringBfrParam, int duration, TimeMode durationMode, ASPMqttConnectionSettings connSett, Guid pipelineGuid, Guid brokerGuid, bool autostart, Guid sourceSysID, string sourceSysIDAlias);

        public abstract void StopRecordData(Guid recordDataGuid, string topic, Guid recorder, Guid symbolLayout, string alias, bool autostart, string recordName = "");

        public abstract void CancelAllRecordData();

        public abstract void StartHistoricalStream(Guid globalActiveHistStreamGuid, string topic, Guid layout, string systemID, SymbolMode mode, RawDataFormat outputFormat, uint maxSampleCount, long userSampleTime, long recordingID, long recordID, long startTimestamp, long endTimestamp, string resultTopic, List<HistoricalSymbol> symbols, ASPMqttConnectionSettings connSettings, bool startMode_Paused = false);

        public abstract void ChangeHistoricalStream(string topic, int maxSmplCnt, int maxPkgSize_kb, int sendDur_ms);

        public abstract void StopHistoricalStream(string resultTopic);

        public abstract void CancelHistoricalStream(string resultTopic);

        public abstract void CancelAllHistoricalStream();

        public abstract void PauseHistoricalStream(string resultTopic);

        public abstract void ContinueHistoricalStream(string resultTopic);

        public abstract void RestartHistoricalStream(string resultTopic, long restartTimeStamp, long userSampleTime);

        public abstract void DeleteRecords(List<long> value);

        public abstract void DeleteHistoricalStream(long recordingID_Storage);

        public abstract void ReloadHistStreamDesc(long historicalRecordingID_Storage = -1);

        public abstract void SetHistoricalProperties(TcIoTAlySPSetHistoricalProperties_Cmd cmd);

        public abstract IEnumerable<HistoricalStream> getActiveHistoricalStreams();

        public abstract IEnumerable<HistoricalStreamStatisticInfo> getActiveHistStreamStats();

        public abstract IEnumerable<TcIoTAlySPRecordData_Desc.Record> getActiveRecordings();

        public abstract IEnumerable<RecordingStatisticInfo> getActiveRecordingStats();

        protected abstract void Disconnect();

        /// <summary>
        /// Sets the defaults every instance starts from: statistics not tied to a storage GUID,
        /// Disconnected status and an empty message. The other constructor chains here first.
        /// </summary>
        public StorageSlaveController()
        {
            this.SlvStatisticInfo = new SlaveStatisticInfo(false);
            this._slaveState = SlaveStatus.Disconnected;
            this._statusMessage = "";
        }

        /// <summary>
        /// After the defaults are set, the statistics are replaced with ones tied to the settings'
        /// storage GUID when settings are given. InternalComm is assigned only here, so an instance
        /// built with the parameterless constructor has it null.
        /// </summary>
        public StorageSlaveController(StorageSlaveCommunication_Master_Specified internalComm, SlaveSettings_WithType slaveSet) : this()
        {
            this.InternalComm = internalComm;
            this._SlvSettings = slaveSet;

            this.SlvStatisticInfo = this.SlvSettings != null
                ? new SlaveStatisticInfo(this.SlvSettings.StorageInfos.StorageGUID, false)
                : new SlaveStatisticInfo(false);
        }

        /// <summary>
        /// deleteHistStream is false unless the caller passes true. The event carries the stream id
        /// and this slave's storage GUID.
        /// </summary>
        protected void OnDeletedHistStreamDescEvent(object sender, long streamID, bool deleteHistStream = false)
        {
            this.HistStreamDescReleased?.Invoke(sender, new HistStreamDescriptionReleasedEventArgs(streamID, this.StorageGuid, deleteHistStream));
        }

        protected void OnNewHistStreamDesc(object sender, TcIoTAlySPHistoricalStream_Desc HistStreamDesc, long HistStreamID)
        {
            this.NewHistStreamDesc?.Invoke(sender, new NewHistStreamDescriptionEventArgs(HistStreamDesc, HistStreamID, this.StorageGuid));
        }

        protected void OnNewRecordDataReceived(object sender, List<TcIoTAlySPRecordData_Desc.Record> recordData, RecordDataUpdateType updateType)
        {
            this.NewRecordDataReceived?.Invoke(sender, new NewRecordDataEventArgs(recordData, updateType));
        }

        protected void OnNewActiveHistoricalStreamReceived(object sender, List<HistoricalStream> histStreamList)
        {
            this.NewActiveHistoricalStreamReceived?.Invoke(sender, new NewHistStreamsEventArgs(histStreamList));
        }

        protected void OnNewSlaveStatisticDescReceived(object sender, SlaveStatisticInfo slaveStat)
        {
            // A non-null update replaces the stored statistics. A null one keeps the current value
            // and only builds a fallback when nothing is stored yet, so subscribers are still
            // notified either way.
            if (slaveStat != null)
            {
                this.SlvStatisticInfo = slaveStat;
            }
            else if (this.SlvStatisticInfo == null)
            {
                this.SlvStatisticInfo = this.SlvSettings != null
                    ? new SlaveStatisticInfo(this.SlvSettings.StorageInfos.StorageGUID, false)
                    : new SlaveStatisticInfo(false);
            }

            // The event carries the derived class's StrgSlvStatisticInfo, not the SlvStatisticInfo
            // assigned above.
            this.NewSlaveStatisticDesc?.Invoke(sender, new StorageStatisticDescriptionEventArgs(this.StrgSlvStatisticInfo));
        }

        protected void OnNewSlaveMessageReceived(object sender, Severity severity, string msg, long msgID)
        {
            // The storage name comes from the settings and is null when no settings are present.
            this.NewMessage?.Invoke(sender, new StorageMessageEventArgs(severity, msg, this.StorageGuid, this.SlvSettings?.StorageInfos.StorageName, msgID));
        }

        protected void OnDeleteSlaveMessageReceived(object sender, long msgID)
        {
            // Deletion of a message goes through the same NewMessage event, marked by
            // Severity.Undefined with empty text and an empty storage name. Only msgID identifies
            // which message is meant.
            this.NewMessage?.Invoke(sender, new StorageMessageEventArgs(Severity.Undefined, "", this.StorageGuid, "", msgID));
        }

        protected void OnNewStreamDescriptionReceived(object sender, long streamID, ITcIoTDevice_Desc deviceDesc)
        {
            this.NewStreamDescription?.Invoke(sender, new NewStreamDescriptionEventArgs(streamID, this.StorageGuid, deviceDesc));
        }

        protected void OnDeletedStreamDescriptionReceived(object sender, long streamID)
        {
            this.StreamDescriptionReleased?.Invoke(sender, new StreamDescriptionReleasedEventArgs(streamID, this.StorageGuid));
        }

        protected void OnNewStreamSymbolInfoReceived(object sender, long streamID, byte[] symbolInfo)
        {
            this.NewStreamSymbolInfo?.Invoke(sender, new NewStreamSymbolInfoEventArgs(streamID, this.StorageGuid, symbolInfo));
        }

        protected void OnDeletedSymbolInfoReceived(object sender, long streamID)
        {
            this.StreamSymbolInfoReleased?.Invoke(sender, new StreamSymbolInfoReleasedEventArgs(streamID, this.StorageGuid));
        }

        public SlaveSettings_WithType SlvSettings
        {
            get
            {
                return _SlvSettings;
            }
            // The first non-null value is stored by reference. Later values only copy AutoStart,
            // CmdTimeOut, MaxWriteLen, Comment and StorageName into the existing object, so its
            // other fields, including the storage GUID, stay as first set. A null value never
            // clears settings once they exist.
            set
            {
                if (_SlvSettings == null)
                {
                    _SlvSettings = value;
                }
                else if (value != null)
                {
                    _SlvSettings.AutoStart = value.AutoStart;
                    _SlvSettings.CmdTimeOut = value.CmdTimeOut;
                    _SlvSettings.MaxWriteLen = value.MaxWriteLen;
                    _SlvSettings.StorageInfos.Comment = value.StorageInfos.Comment;
                    _SlvSettings.StorageInfos.StorageName = value.StorageInfos.StorageName;
                }
            }
        }

        /// <summary>
        /// Each read goes through StorageInfo and SlaveDesc, building a new descriptor and calling
        /// the abstract Online, StorageSlaveType and AdditionalInformation. Those derived
        /// implementations therefore run whenever an event is stamped with the GUID.
        /// </summary>
        public Guid StorageGuid => this.StorageInfo.StorageGUID;

        public string StorageName => this.SlvSettings?.StorageInfos.StorageName;

        public StorageInfo StorageInfo => this.SlaveDesc != null ? this.SlaveDesc.Info.Storage : this.SlvSettings?.StorageInfos;

        public SlaveStatus SlaveState
        {
            get
            {
                return _slaveState;
            }
        }

        public string StatusMessage
        {
            get
            {
                return _statusMessage;
            }
        }

        /// <summary>
        /// The method tracks whether anything changed and raises a single SlaveStateChanged only in
        /// that case. Example: with status Running and message "a", calling it with Running and "b"
        /// fires once. Calling it with Running and "a", or with Running and null, fires nothing.
        /// </summary>
        public void SetSlaveState(SlaveStatus state, string slaveMessage = null)
        {
            bool eventFired = false;

            if (state != _slaveState)
            {
                _slaveState = state;
                eventFired = true;
            }

            // A null message means keep the current text, so an update that only changes the
            // status does not clear the message.
            if (slaveMessage != null && slaveMessage != _statusMessage)
            {
                _statusMessage = slaveMessage;
                eventFired = true;
            }

            if (eventFired)
            {
                this.OnSlaveStateChanged();
            }
        }

        /// <summary>
        /// A new snapshot is built on each read. Without settings, the storage info and
        /// identification string are passed as null.
        /// </summary>
        public SlaveInfo SlaveInfo => new SlaveInfo(this.SlvSettings?.StorageInfos, this.SlvSettings?.IdentificationString, this.SlaveState, this.StatusMessage);

        /// <summary>
        /// A new descriptor is built on each read, stamped with the current local time, and
        /// combines the abstract members with SlaveInfo. Callers comparing two reads get distinct
        /// objects.
        /// </summary>
        public AlySPStorageSlave_Desc SlaveDesc => new AlySPStorageSlave_Desc(DateTime.Now, this.Online, this.StorageSlaveType, this.SlaveInfo, this.AdditionalInformation, false);

        /// <summary>
        /// OnNewSlaveStatisticDescReceived replaces this object wholesale. It can be set only from
        /// within the assembly.
        /// </summary>
        public SlaveStatisticInfo SlvStatisticInfo { get; internal set; }

        public bool toBeDeleted { get; set; }

        public event EventHandler<UpdatedStorageEventArgs> DescUpdated;

        public event EventHandler<SlaveStateChangedEventArgs> SlaveStateChanged;

        public event EventHandler<SlaveOnlineChangedEventArgs> SlaveOnlineChanged;

        public event EventHandler<NewHistStreamDescriptionEventArgs> NewHistStreamDesc;

        public event EventHandler<HistStreamDescriptionReleasedEventArgs> HistStreamDescReleased;

        public event EventHandler<StorageMessageEventArgs> NewMessage;

        public event EventHandler<NewStreamSymbolInfoEventArgs> NewStreamSymbolInfo;

        public event EventHandler<NewStreamDescriptionEventArgs> NewStreamDescription;

        public event EventHandler<StreamSymbolInfoReleasedEventArgs> StreamSymbolInfoReleased;

        public event EventHandler<StreamDescriptionReleasedEventArgs> StreamDescriptionReleased;

        public event EventHandler<StorageStatisticDescriptionEventArgs> NewSlaveStatisticDesc;

        public event EventHandler<NewRecordDataEventArgs> NewRecordDataReceived;

        public event EventHandler<NewHistStreamsEventArgs> NewActiveHistoricalStreamReceived;

        /// <summary>
        /// This only raises DescUpdated. With refreshDesc false the call does nothing.
        /// </summary>
        protected void OnAdditionalInformationChanged(bool refreshDesc = true)
        {
            if (refreshDesc)
            {
                this.OnSlaveDescChanged(this);
            }
        }

        protected void OnOnlineChanged(bool refreshDesc = true)
        {
            if (this.SlaveDesc != null)
            {
                // The online flag sent is whether the descriptor's status equals Running, not the
                // value of the Online property. The storage GUID comes from the same freshly built
                // descriptor.
                this.SlaveOnlineChanged?.Invoke(this, new SlaveOnlineChangedEventArgs(this.SlaveDesc.Info.Storage.StorageGUID, this.SlaveDesc.Info.Status == SlaveStatus.Running));

                // refreshDesc lets the caller suppress the extra DescUpdated when it will raise
                // one itself.
                if (refreshDesc)
                {
                    this.OnSlaveDescChanged(this);
                }
            }
            else
            {
                ASP_Logging.LogStorageError($"Slave: {this.StorageGuid.ToString()} - cannot set State, becuse SlaveDesc is not available. That means, the storageSlaveProcess is offline");
            }
        }

        /// <summary>
        /// Called by SetSlaveState after the fields are updated, so the descriptor built here
        /// already holds the new status and message.
        /// </summary>
        protected void OnSlaveStateChanged()
        {
            if (this.SlaveDesc != null)
            {
                this.SlaveStateChanged?.Invoke(this, new SlaveStateChangedEventArgs(this.SlaveDesc));
            }
            else
            {
                ASP_Logging.LogStorageDebug($"Slave: {this.StorageGuid.ToString()} - cannot set State, becuse SlaveDesc is not available. That means, the storageSlaveProcess is probably offline");
            }
        }

        protected void OnSlaveDescChanged(object sender)
        {
            // The event always reports this controller as its sender, whatever object is passed
            // in.
            this.DescUpdated?.Invoke(this, new UpdatedStorageEventArgs(this.SlaveDesc));
        }

        /// <summary>
        /// Set only by the constructor that receives it; it is null on instances built with the
        /// parameterless constructor.
        /// </summary>
        protected StorageSlaveCommunication_Master_Specified InternalComm { get; }
    }
}
