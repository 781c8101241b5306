/*
 * Carries a flags word, an index group and offset pair, and a raw byte payload. The group and
 * offset are stored as plain uints with enum-typed views over them that no format serializes. The
 * bytes travel as base64 text in XML and JSON, while the binary format uses the byte array itself.
 */
using System;

using Newtonsoft.Json;
using System.Xml.Serialization;
using System.Xml;
using TwinCAT.Measurement.Server.Client.Attributes;

namespace TwinCAT.Measurement.Server.Client
{
    [XmlType("EvaluateInd")]
    [JsonObject("EvaluateInd")]
    public class EvaluateIndication : PayloadContent
    {
        [PropertyOrder(1)]
        public uint Flags
        {
            get;
            set;
        }
        [PropertyOrder(2)]
        public uint IdxGrp
        {
            get;
            set;
        }
        [PropertyOrder(3)]
        [BinIgnore]
        [XmlIgnore]
        [JsonIgnore]
        public IndexGroups IndexGroup
        {
            // The cast keeps any uint, including values that match no IndexGroups member.
            get
            {
                return (IndexGroups)this.IdxGrp;
            }
            set
            {
                this.IdxGrp = (uint)value;
            }
        }
        [PropertyOrder(4)]
        public uint IdxOffs
        {
            get;
            set;
        }
        [PropertyOrder(5)]
        [BinIgnore]
        [XmlIgnore]
        [JsonIgnore]
        public IndexOffsets IndexOffset
        {
            get
            {
                return (IndexOffsets)this.IdxOffs;
            }
            set
            {
                this.IdxOffs = (uint)value;
            }
        }
        [XmlIgnore]
        [JsonIgnore]
        [PropertyOrder(6)]
        public byte[] Data
        {
            get;
            set;
        }
        [BinIgnore]
        [XmlElement("Data")]
        [JsonProperty("Data")]
        [PropertyOrder(7)]
        public string DataString
        {
            // Example: Data {1, 2, 3} yields "AQID"; a null Data yields "" rather than null.
            get
            {
                if (Data != null)
                {
                    return Convert.ToBase64String(this.Data);
                }
                return "";
            }
            set
            {
                // A null input becomes an empty array. Any other text is decoded, and text that is
                // not valid base64 makes Convert.FromBase64String throw a FormatException.
                if (value == null)
                {
                    this.Data = Array.Empty<byte>();
                }
                else
                {
                    this.Data = Convert.FromBase64String(value);
                }
            }
        }

        /// <summary>
        /// Data starts empty, so DataString returns "" on a fresh instance.
        /// </summary>
        public EvaluateIndication() : base()
        {
            this.Data = Array.Empty<byte>();
        }
    }
}
