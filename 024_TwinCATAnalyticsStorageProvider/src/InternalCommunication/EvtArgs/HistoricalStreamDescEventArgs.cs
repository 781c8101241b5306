/*
 * Event data describing a historical stream in three shapes: a request that holds only a stream
 * id, a deletion notice, and a full description with source, layout, timing, records, location,
 * symbols and metadata. The request form defaults the id to -1. Only the full form fills the
 * descriptive properties and sets IsDeleted to false, so consumers can branch on IsDeleted before
 * reading them.
 */
using System;
using System.Collections.Generic;

using TwinCAT.Analytics.StorageProvider.Info;
using TwinCAT.Analytics.StorageProvider.ASP_Enum;
using TwinCAT.Analytics.StorageProvider.Payload.Desc;
using TwinCAT.Analytics.StorageProvider.Helper.Properties;

namespace TwinCAT.Analytics.StorageProvider.InternalCommunication.EvtArgs
{
    public class HistoricalStreamDescEventArgs : ASPInternalComm_EventArgs
    {
        /// <summary>
        /// Request form; called with no argument, it sets StreamID to -1.
        /// </summary>
        public HistoricalStreamDescEventArgs(long streamID = -1L) : base(isRequest: true)
        {
            this.StreamID = streamID;
        }

        /// <summary>
        /// Sets IsDeleted to true and assigns only StreamID, so every other property keeps its
        /// default value of null, zero or false.
        /// </summary>
        public HistoricalStreamDescEventArgs(long streamID, TcIoTAlySPHistoricalStream_Desc histStreamDesc) : base(isRequest: false)
        {
            this.StreamID = streamID;
            this.IsDeleted = true;
        }

        /// <summary>
        /// Full description form. Every argument is stored in the property of the same name, lists
        /// by reference, and IsDeleted is set to false.
        /// </summary>
        public HistoricalStreamDescEventArgs( long streamID,
                                              long histStreamID, 
                                              string source, 
                                              string systemSource,
                                              string streamTopic,
                                              string streamAlias,
                                              string streamSystemID,
                                              string systemAlias, 
                                              Guid layout, 
                                              long cycleTime, 
                                              uint dataSize, 
                                              bool isEvtBsdStream, 
                                              List<RecordTimestamps> records,
                                              Guid storage,
                                              string recordName,
                                              string address, 
                                              double latitude, 
                                              double longitude, 
                                              SymbolMode symbolMode, 
                                              List<HistoricalSymbol> symbols,
                                              TcIoTAlySP_StreamDescMetadata metadata,
                                              string streamType = null
            ) : base(isRequest: false)
        {
            this.StreamID = streamID;
            this.IsDeleted = false;
            this.HistStreamID = histStreamID;
            this.Source = source;
            this.SystemSource = systemSource; 
            this.StreamTopic = streamTopic;
            this.StreamAlias = streamAlias;
            this.StreamSystemID = streamSystemID;
            this.SystemAlias = systemAlias;
            this.Layout = layout;
            this.CycleTime = cycleTime;
            this.DataSize = dataSize;
            this.IsEvtBsdStream = isEvtBsdStream;
            // A null stream type becomes an empty string, so StreamType is non-null after this
            // constructor. The other string arguments are stored as given, including null.
            this.StreamType = streamType ?? string.Empty;
            this.Records = records;
            this.Storage = storage;
            this.RecordName = recordName;
            this.Address = address;
            this.Latitude = latitude;
            this.Longitude = longitude;
            this.SymbolMode = symbolMode;
            this.Symbols = symbols;
            this.Metadata = metadata;

        }

        /// <summary>
        /// Set by all three forms; a request created without an id gets -1.
        /// </summary>
        public long StreamID { get; set; }

        /// <summary>
        /// False for the request and full forms, and true only after the deletion constructor.
        /// </summary>
        public bool IsDeleted { get; set; }

        public long HistStreamID { get; set; }
        public string Source { get; set; }

        public string SystemSource { get; set; }
        public string StreamTopic { get; set; }
        public string StreamAlias { get; set; }
        public string StreamSystemID { get; set; }
        public string SystemAlias { get; set; }

        public Guid Layout { get; set; }

        public long CycleTime { get; set; }

        public uint DataSize { get; set; }
        public bool IsEvtBsdStream { get; set; }

        /// <summary>
        /// Stays null in the request and deletion forms; only the full form guarantees a non-null
        /// value.
        /// </summary>
        public string StreamType { get; set; }

        /// <summary>
        /// Shares the caller's list, so changes made on either side are visible to the other.
        /// </summary>
        public List<RecordTimestamps> Records { get; set; }

        public Guid Storage { get; set; }

        public string RecordName { get; set; }

        public string Address { get; set; }
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public SymbolMode SymbolMode { get; set; }

        public List<HistoricalSymbol> Symbols { get; set; }

        public TcIoTAlySP_StreamDescMetadata Metadata { get; set; }
    }
}
