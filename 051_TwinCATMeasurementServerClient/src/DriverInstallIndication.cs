/*
 * Carries a Driver description built up through a chain of constructors, each adding one piece:
 * the path, the driver flags and a Repository property.
 */
using System;

using Newtonsoft.Json;
using System.Xml.Serialization;
using TwinCAT.Measurement.Server.Client.Attributes;

namespace TwinCAT.Measurement.Server.Client
{
    [XmlType("DrvInstallInd")]
    [JsonObject("DrvInstallInd")]
    public class DriverInstallIndication : PayloadContent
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
        public DriverInstallIndication()
        {
            this.Driver = new Driver();
        }

        /// <summary>
        /// Runs this() first, so Driver exists before Path is written.
        /// </summary>
        public DriverInstallIndication(string path) : this()
        {
            this.Driver.Path = path;
        }
        /// <summary>
        /// The DriverFlags value goes into Driver.Flags, not into this indication's own Flags,
        /// which stays 0.
        /// </summary>
        public DriverInstallIndication(string path, DriverFlags flags) : this(path)
        {
            this.Driver.Flags = (uint)flags;
        }

        public DriverInstallIndication(string libraryId, string repository) : this(libraryId)
        {
            this.Driver.Properties.Add(new Property("Repository", repository));
        }
        /// <summary>
        /// Example: ("lib", "repo", f) runs this(), sets Path to "lib", sets Driver.Flags to
        /// (uint)f, then adds Repository = "repo".
        /// </summary>
        public DriverInstallIndication(string libraryId, string repository, DriverFlags flags) : this(libraryId, flags)
        {
            this.Driver.Properties.Add(new Property("Repository", repository));
        }
    }
}
