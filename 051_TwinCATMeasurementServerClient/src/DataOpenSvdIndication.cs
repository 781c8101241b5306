/*
 * Holds a flags word, a 64-bit sample time and a file path, serialized as DataOpenSvdInd.
 */
using System;

using Newtonsoft.Json;
using System.Xml.Serialization;
using TwinCAT.Measurement.Server.Client.Attributes;

namespace TwinCAT.Measurement.Server.Client
{
    [XmlType("DataOpenSvdInd")]
    [JsonObject("DataOpenSvdInd")]
    public class DataOpenSvdIndication : PayloadContent
    {
        /// <summary>
        /// Sets FilePath to an empty string, so a default instance carries "" rather than null;
        /// Flags and SampleTime stay 0.
        /// </summary>
        public DataOpenSvdIndication()
        {
            this.FilePath = "";
        }
        [PropertyOrder(1)]
        public uint Flags
        {
            get;
            set;
        }
        [PropertyOrder(2)]
        public Int64 SampleTime
        {
            get;
            set;
        }
        [PropertyOrder(3)]
        public string FilePath
        {
            get;
            set;
        }
    }
}
