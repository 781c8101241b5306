using System.Xml;

namespace TwinCAT.Measurement.ProjectBase
{
    /// <summary>
    /// Base of the project members that <see cref="MeasurementMemberLoader"/> creates from their Xml
    /// element (AssemblyName attribute + element name give the type) and then lets read themselves.
    /// </summary>
    public abstract class MeasurementMemberBase
    {
        /// <summary>
        /// Path of the file the member was read from (empty when read from a configuration text).
        /// </summary>
        public string FilePath { get; set; }

        /// <summary>
        /// Reads the member from its Xml element; the reader stands on that element.
        /// </summary>
        public abstract void ReadXml(XmlReader reader);
    }
}
