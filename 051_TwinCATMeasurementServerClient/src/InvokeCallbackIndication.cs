/*
 * Describes a callback invocation with flags, an index group and offset, an invoke id, a response
 * size and the callback text. IsBinary is marked ignored for binary, XML and JSON, so it lives
 * only in memory and does not survive a round trip through any of them.
 */
using System.Xml.Serialization;
using Newtonsoft.Json;
using TwinCAT.Measurement.Server.Client.Attributes;

namespace TwinCAT.Measurement.Server.Client
{
    [XmlType("InvokeCallbackInd")]
    [JsonObject("InvokeCallbackInd")]
    public class InvokeCallbackIndication : PayloadContent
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
        public uint InvokeId
        {
            get;
            set;
        }
        [PropertyOrder(5)]
        public uint RespSize
        {
            get;
            set;
        }
        [PropertyOrder(6)]
        public string CallbackInd
        {
            get;
            set;
        }
        [PropertyOrder(7)]
        [XmlIgnore]
        [JsonIgnore]
        [BinIgnore]
        public bool IsBinary
        {
            get;
            set;
        }

        public InvokeCallbackIndication(uint flags, uint idxGrp, uint idxOfs, uint invokeId, uint respSize, string callbackInd, bool isBinary)
        {
            Flags = flags;
            IdxGrp = idxGrp;
            IdxOffs = idxOfs;
            InvokeId = invokeId;
            RespSize = respSize;
            CallbackInd = callbackInd;
            IsBinary = isBinary;
        }

        /// <summary>
        /// The parameter order differs from the main constructor: callbackInd comes before
        /// respSize, and flags is fixed at 0. Because the string and uint types differ, swapping
        /// those two arguments fails to compile instead of silently mixing them up.
        /// </summary>
        public InvokeCallbackIndication(uint idxGrp, uint idxOfs, uint invokeId, string callbackInd, uint respSize, bool isBinary) : this(0, idxGrp, idxOfs, invokeId, respSize, callbackInd, isBinary)
        {

        }

        /// <summary>
        /// Defaults to zeros, an empty callback string rather than null, and IsBinary set to false.
        /// </summary>
        public InvokeCallbackIndication() : this(0, 0, 0, 0, 0, string.Empty, false)
        {

        }
    }
}
