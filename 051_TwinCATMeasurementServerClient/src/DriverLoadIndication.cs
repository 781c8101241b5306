/*
 * Carries a flags word and a Driver description, serialized as DrvLoadInd.
 */
using System;

using Newtonsoft.Json;
using System.Xml.Serialization;
using TwinCAT.Measurement.Server.Client.Attributes;

namespace TwinCAT.Measurement.Server.Client
{
    [XmlType("DrvLoadInd")]
    [JsonObject("DrvLoadInd")]
    public class DriverLoadIndication : PayloadContent
    {
        [PropertyOrder(1)]
        public uint Flags
        {
            get;
            set;
        }
        [PropertyOrder(2)]
        public Driver Driver
        {
            get;
            set;
        }

        /// <summary>
        /// Creates an empty Driver so its members can be set without a null check.
        /// </summary>
        public DriverLoadIndication()
        {
            this.Driver = new Driver();
        }
    }
}
