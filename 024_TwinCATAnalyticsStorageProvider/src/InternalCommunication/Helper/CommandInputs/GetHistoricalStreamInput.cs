/*
 * Parameter bundle for starting a historical stream. It reaches subscribers through
 * OnGetHistStreamCmdReceived and is handed to SendStartHistoricalData and
 * CreateStartHistoricalDataPayload together with a stream Guid. The parameterless constructor and
 * Dispose write the same neutral values to most fields. Dispose also disposes every
 * HistoricalSymbol in the list and then drops the list, so the instance takes ownership of the
 * symbols it is given.
 */
using System;
using System.Collections.Generic;
using TwinCAT.Analytics.StorageProvider.ASP_Enum;
using TwinCAT.Analytics.StorageProvider.Info;
using TwinCAT.Analytics.StorageProvider.Payload.Cmd;
using TwinCAT.Analytics.StorageProvider.Settings;
using static TwinCAT.Analytics.StorageProvider.InternalComm.Helper.Enums;
using static TwinCAT.Analytics.StorageProvider.InternalComm.Helper.InternalComm_Enums;


namespace TwinCAT.Analytics.StorageProvider.InternalCommunication.Helper.CommandInputs
{
    public class GetHistoricalStreamInput : IDisposable
    {

        /// <summary>
        /// MaxSampleCount is not assigned here and keeps the uint default of 0.
        /// </summary>
        public GetHistoricalStreamInput() 
        {
            this.RecordID = 0;
            this.RecordingID = 0;
            this.ResultTopic = string.Empty;
            this.ConnSettings = null;
            this.StartTimestamp = 0;
            this.EndTimestamp = 0;
            this.SystemID = string.Empty;
            this.Topic = string.Empty;
            this.Layout = Guid.Empty;
            this.Mode = SymbolMode.All;
            this.UserSampleTime = 0;
            this.StartMode_Paused = false;
            this.Symbols = new List<HistoricalSymbol>();
        }
            
        /// <summary>
        /// Every value is stored as passed, including the symbols list reference, so a later
        /// Dispose disposes and clears the caller's own list.
        /// </summary>
        public GetHistoricalStreamInput(long recordID, long recordingID, string resultTopic, ASPMqttConnectionSettings connSettings, long startTimestamp, long endTimestamp, string systemID, string topic, Guid layout, SymbolMode mode, uint maxSampleCount, long userSampleTime, bool startMode_Paused, List<HistoricalSymbol> symbols)
        {
            this.RecordID = recordID;
            this.RecordingID = recordingID;
            this.ResultTopic = resultTopic;
            this.ConnSettings = connSettings;
            this.StartTimestamp = startTimestamp;
            this.EndTimestamp = endTimestamp;
            this.SystemID = systemID;
            this.Topic = topic;
            this.Layout = layout;
            this.Mode = mode;
            this.MaxSampleCount = maxSampleCount;
            this.UserSampleTime = userSampleTime;
            this.StartMode_Paused = startMode_Paused;
            this.Symbols = symbols;
        }




        public long RecordID { get; set; }
        public long RecordingID { get; set; }
        public string ResultTopic { get; set; }
        public long StartTimestamp { get; set; }
        public long EndTimestamp { get; set; }
        public string SystemID { get; set; }
        public string Topic { get; set; }
        public Guid Layout { get; set; }
        public SymbolMode Mode { get; set; }
        public long UserSampleTime { get; set; }
        public uint MaxSampleCount { get; set; }
        public ASPMqttConnectionSettings ConnSettings { get; set; }
        public bool StartMode_Paused { get; set; }
        public List<HistoricalSymbol> Symbols { get; set; }



        public void Dispose()
        {
            this.RecordID = 0;
            this.RecordingID = 0;
            this.ResultTopic = string.Empty;
            this.ConnSettings = null;
            this.StartTimestamp = 0;
            this.EndTimestamp = 0;
            this.SystemID = string.Empty;
            this.Topic = string.Empty;
            this.Layout = Guid.Empty;
            this.Mode = SymbolMode.All;
            this.UserSampleTime = 0;
            this.StartMode_Paused = false;
            // After the first Dispose, Symbols is null, so a second call skips the symbol cleanup
            // entirely.
            if (this.Symbols != null)
            {
                // Each symbol is disposed before the list is cleared, and every entry must be
                // non-null for this loop to finish.
                foreach (HistoricalSymbol symbol in this.Symbols)
                    symbol.Dispose();

                this.Symbols.Clear();
                this.Symbols = null;
            }
        }
    }
}
