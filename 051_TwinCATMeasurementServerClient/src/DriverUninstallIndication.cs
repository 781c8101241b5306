/*
 * Takes every field and constructor from the install indication unchanged and differs only in its
 * serialized name, DrvUninstallInd. Each constructor forwards its arguments to the matching base
 * constructor, so the Driver is filled exactly as for an install.
 */
using Newtonsoft.Json;
using System.Xml.Serialization;

namespace TwinCAT.Measurement.Server.Client
{
    [XmlType("DrvUninstallInd")]
    [JsonObject("DrvUninstallInd")]
    public class DriverUninstallIndication : DriverInstallIndication
    {
        public DriverUninstallIndication()
        { }

        public DriverUninstallIndication(string path) : base(path)
        { }
        public DriverUninstallIndication(string path, DriverFlags flags) : base(path, flags)
        { }

        public DriverUninstallIndication(string libraryId, string repository) : base(libraryId, repository)
        { }
        public DriverUninstallIndication(string libraryId, string repository, DriverFlags flags) : base(libraryId, repository, flags)
        { }
    }
}
