/*
 * Describes opening an in-memory data buffer with the same flags, level, cycle-time, block-size,
 * compression-width, samples-per-buffer and symbol fields as the file variant, but with no path or
 * file-count members.
 */
using System;
using System.Xml.Serialization;
using Newtonsoft.Json;
using TwinCAT.Measurement.Server.Client.Attributes;

namespace TwinCAT.Measurement.Server.Client
{
    [XmlType("DataOpenMemInd")]
    [JsonObject("DataOpenMemInd")]
    public class DataOpenMemoryIndication : PayloadContent
    {
        [PropertyOrder(1)]
        public uint Flags { get; set; }
        [PropertyOrder(2)]
        public uint Level { get; set; }
        [PropertyOrder(3)]
        public Int64 CycleTime { get; set; }
        [PropertyOrder(4)]
        public uint Blocksize { get; set; }
        [PropertyOrder(5)]
        public uint CompWidth { get; set; }
        [PropertyOrder(6)]
        public uint SamplesPerBuffer { get; set; }
        [PropertyOrder(7)]
        public PayloadCollection<FeatureSymbol> Symbols { get; set; }

        /// <summary>
        /// Blocksize defaults to 16 and Symbols to an empty collection; CompWidth is left at 0
        /// here, unlike the 8 used when opening a file.
        /// </summary>
        public DataOpenMemoryIndication()
        {
            this.Symbols = new PayloadCollection<FeatureSymbol>();
            this.Blocksize = 16;
        }
    }
}
