/*
 * Carries a flags word and a collection of Property items under the serialized name
 * DataPropsGetSetInd.
 */
using System;

using Newtonsoft.Json;
using System.Xml.Serialization;
using TwinCAT.Measurement.Server.Client.Attributes;

namespace TwinCAT.Measurement.Server.Client
{
    [XmlType("DataPropsGetSetInd")]
    [JsonObject("DataPropsGetSetInd")]
    public class DataPropertiesIndication : PayloadContent
    {
        [PropertyOrder(1)]
        public uint Flags
        {
            get;
            set;
        }
        [PropertyOrder(2)]
        public PayloadCollection<Property> Properties
        {
            get;
            set;
        }

        /// <summary>
        /// Starts with an empty Properties collection; Flags stays 0.
        /// </summary>
        public DataPropertiesIndication()
        {
            this.Properties = new PayloadCollection<Property>();
        }
    }
}
