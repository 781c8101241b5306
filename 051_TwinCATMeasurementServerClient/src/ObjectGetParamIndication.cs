/*
 * Carries three uints, Oid, Pid and ParamSize, and is a sealed class that implements
 * IPayloadContent directly instead of deriving from PayloadContent.
 */
using System.Xml.Serialization;
using Newtonsoft.Json;
using TwinCAT.Measurement.Server.Client.Attributes;
namespace TwinCAT.Measurement.Server.Client
{
    [XmlType("ObjGetParamInd")]
    [JsonObject("ObjGetParamInd")]
    public sealed class ObjectGetParamIndication : IPayloadContent
    {
        [PropertyOrder(1)]
        public uint Oid
        {
            get;
            set;
        }
        [PropertyOrder(2)]
        public uint Pid
        {
            get;
            set;
        }
        [PropertyOrder(3)]
        public uint ParamSize
        {
            get;
            set;
        }

        public ObjectGetParamIndication(uint oid, uint pid, uint size)
        {
            Oid = oid;
            Pid = pid;
            ParamSize = size;
        }

        /// <summary>
        /// The parameterless form sets all three values to 0.
        /// </summary>
        public ObjectGetParamIndication() : this(0,0,0)
        {

        }
    }
}
