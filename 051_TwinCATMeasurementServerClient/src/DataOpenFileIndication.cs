/*
 * Describes opening file-backed data with a raw flags word and level, a 64-bit cycle time, buffer
 * geometry, a ring-buffer file count, a target path and the list of FeatureSymbol entries to
 * include. The members carry order numbers 1 through 10, matching their declaration order.
 */
using System;

using Newtonsoft.Json;
using System.Xml.Serialization;
using TwinCAT.Measurement.Server.Client.Attributes;

namespace TwinCAT.Measurement.Server.Client
{
    [XmlType("DataOpenFileInd")]
    [JsonObject("DataOpenFileInd")]
    public class DataOpenFileIndication : PayloadContent
    {
        [PropertyOrder(1)]
        public uint Flags
        {
            get;
            set;
        }
        [PropertyOrder(2)]
        public uint Level
        {
            get;
            set;
        }
        [PropertyOrder(3)]
        public Int64 CycleTime
        {
            get;
            set;
        }
        [PropertyOrder(4)]
        public uint Blocksize
        {
            get;
            set;
        }
        [PropertyOrder(5)]
        public uint CompWidth
        {
            get;
            set;
        }
        [PropertyOrder(6)]
        public uint BuffersPerFile
        {
            get;
            set;
        }
        [PropertyOrder(7)]
        public uint SamplesPerBuffer
        {
            get;
            set;
        }
        [PropertyOrder(8)]
        public uint FilesInRingBuffer
        {
            get;
            set;
        }
        [PropertyOrder(9)]
        public string FilePath
        {
            get;
            set;
        }
        [PropertyOrder(10)]
        public PayloadCollection<FeatureSymbol> Symbols
        {
            get;
            set;
        }

        /// <summary>
        /// Only CompWidth (8) and FilePath (empty instead of null) differ from the type defaults,
        /// and FilesInRingBuffer 0 repeats the uint default. Symbols starts as an empty collection
        /// rather than null.
        /// </summary>
        public DataOpenFileIndication()
        {
            this.FilePath = "";
            this.CompWidth = 8;
            this.FilesInRingBuffer = 0;
            this.Symbols = new PayloadCollection<FeatureSymbol>();
        }
    }
}
