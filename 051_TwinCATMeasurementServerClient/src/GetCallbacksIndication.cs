/*
 * Carries an index group and offset, an expected response size and a flags word. The constructor
 * parameters put flags last and make it optional, unlike the property order.
 */
using System.Xml.Serialization;
using Newtonsoft.Json;
using TwinCAT.Measurement.Server.Client.Attributes;

namespace TwinCAT.Measurement.Server.Client
{
    [XmlType("GetCallbacksInd")]
    [JsonObject("GetCallbacksInd")]
    public class GetCallbacksIndication : PayloadContent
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
        public uint IdxOffs
        {
            get;
            set;
        }
        [PropertyOrder(4)]
        public uint RespSize
        {
            get;
            set;
        }

        public GetCallbacksIndication(uint indexGroup, uint indexOffset, uint respSize, uint flags = 0)
        {
            Flags = flags;
            IdxGrp = indexGroup;
            IdxOffs = indexOffset;
            RespSize = respSize;
        }

        /// <summary>
        /// Fixes the index group and flags at 0. Example: (5, 64) gives IdxGrp 0, IdxOffs 5 and
        /// RespSize 64.
        /// </summary>
        public GetCallbacksIndication(uint indexOffset, uint respSize) : this(0, indexOffset, respSize, 0)
        {

        }

        /// <summary>
        /// All four fields start at 0.
        /// </summary>
        public GetCallbacksIndication() : this(0, 0, 0, 0)
        {

        }
    }
}
