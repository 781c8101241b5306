/*
 * Carries a flags word and a TComObject description. The static Create helper builds one with the
 * name, class id, init data and task id filled in and the state set to PreOp.
 */
using System.Xml.Serialization;
using Newtonsoft.Json;
using TwinCAT.Measurement.Server.Client.Attributes;

namespace TwinCAT.Measurement.Server.Client
{
    [XmlType("ObjCreateInd")]
    [JsonObject("ObjCreateInd")]
    public class ObjectCreateIndication : PayloadContent
    {
        [PropertyOrder(1)]
        public uint Flags
        {
            get;
            set;
        }
        [PropertyOrder(2)]
        public TComObject Object
        {
            get;
            set;
        }
        public ObjectCreateIndication() : base()
        {
            Object = new TComObject();
        }
        /// <summary>
        /// Null Name becomes "" and null InitData becomes an empty array, so neither is stored as
        /// null; Flags stays 0. The object made by the default constructor is replaced by a new
        /// one.
        /// </summary>
        public static ObjectCreateIndication Create(string Name, System.Guid Clsid, byte[] InitData, uint TaskId)
        {
            ObjectCreateIndication ind = new ObjectCreateIndication();
            ind.Object = new TComObject();
            ind.Object.Name = Name ?? "";
            ind.Object.ObjectState = ObjectState.PreOp;
            ind.Object.InitData = InitData ?? System.Array.Empty<byte>();
            ind.Object.Clsid = Clsid;
            ind.Object.TaskId = TaskId;
            return ind;

        }
    }
}
