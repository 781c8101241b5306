using System;
using System.Xml;
using System.Xml.Serialization;
using System.Globalization;
using TwinCAT;
using TwinCAT.Core;
using TwinCAT.Utilities.IO;
using TwinCAT.Ads;

namespace TwinCAT.SystemService
{
    /// <summary>
    /// Defines the remote system configuration info object
    /// </summary>
    public class RemoteSystemConfigInfo : IXmlSerializer
    {
        /// <summary>
        /// Gets or sets the namespace of the remote route.
        /// </summary>
        public string Namespace
        {
            get
            {
                return this.nSpace;
            }
            set
            {
                this.nSpace = value;
            }
        }
        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="tsmFile">The System Manager file that defines the local system configuration.</param>
        /// <param name="lastChange">The datestamp of the file at the time the given System Manager cache file was created.</param>
        /// <param name="netId">The ams net id of the remote system.</param>
        /// <param name="nSpace">The current namespace that the remote system is connected to.</param>
        public RemoteSystemConfigInfo(string tsmFile, DateTime lastChange, AmsNetId netId, string nSpace)
        {
            this.tsmFile = tsmFile;
            this.lastChange = lastChange;
            this.netId = netId;
            this.nSpace = nSpace;
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="reader">The XmlReader object.</param>
        /// <param name="fileVersion">The file version for the data.</param>
        public RemoteSystemConfigInfo(XmlReader reader, Version fileVersion)
        {
            this.Deserialize(reader, fileVersion, null);
        }
        /// <summary>
        /// Gets or sets the System Manager configuration file name.
        /// </summary>
        public string ConfigurationFileName
        {
            get
            {
                return this.tsmFile;
            }
            set
            {
                this.tsmFile = value;
            }
        }
        /// <summary>
        /// The last date stamp on the System Manager file.
        /// </summary>
        public DateTime LastChangeDate
        {
            get
            {
                return this.lastChange;
            }
            set
            {
                this.lastChange = value;
            }
        }
        /// <summary>
        /// The ams net id for the remote route
        /// </summary>
        public AmsNetId NetId
        {
            get
            {
                return this.netId;
            }
            set
            {
                this.netId = value;
            }
        }
        /// <summary>
        /// Returns the first parsable date time string
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        public static DateTime ParseFileTime(string str)
        {
            if (str == null)
            {
                return DateTime.MinValue;
            }
            // The seconds and milliseconds are separated by a colon, not a dot, for example
            // "2020-01-02T03:04:05:678"; other text makes ParseExact throw FormatException. A null
            // string gives DateTime.MinValue.
            return DateTime.ParseExact(str, "yyyy'-'MM'-'dd'T'HH':'mm':'ss:fff", DateTimeFormatInfo.InvariantInfo);
        }
        /// <summary>
        /// Returns the invariant string representing the file time provided
        /// </summary>
        /// <param name="time"></param>
        /// <returns></returns>
        internal static string DateTimeToString(DateTime time)
        {
            // Must use the same format as ParseFileTime so that written dates read back; the
            // invariant culture keeps the digits and separators fixed on every machine.
            return time.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss:fff", DateTimeFormatInfo.InvariantInfo);
        }

        /// <summary>
        /// Serialize the configuration info to an XML document
        /// </summary>
        /// <param name="writer"></param>
        /// <param name="progress"></param>
        public void Serialize(XmlWriter writer, IProgressProvider progress)
        {
            // Writes the element as <SystemConfiguration Namespace=".." LastWritten=".."
            // NetId="..">file</SystemConfiguration>; Deserialize reads the same three attributes
            // and the text.
            writer.WriteStartElement(XML_SYSTEMCONFIGURATION);
            writer.WriteAttributeString("Namespace", this.nSpace);
            writer.WriteAttributeString("LastWritten", DateTimeToString(this.lastChange));
            writer.WriteAttributeString("NetId", this.netId.ToString());
            writer.WriteString(this.tsmFile);
            writer.WriteEndElement();
            if (progress != null)
            {
                // The whole element is written in one step, so progress jumps straight to 100.
                progress.ProgressPercentage = 100;
            }
        }

        /// <inheritdoc cref="Deserialize(XmlReader, Version, IProgressProvider)"/>
        /// <exception cref="NotSupportedException"></exception>
        public void Deserialize(XmlReader reader, IProgressProvider progress)
        {
            // This overload has no file version, so it always throws; the versioned overload is
            // the one used.
            throw new NotSupportedException();
        }
        /// <summary>
        /// Deserializes the remote system configuration info from an XML document
        /// </summary>
        /// <param name="reader"></param>
        /// <param name="fileVersion"></param>
        /// <param name="progress"></param>
        public void Deserialize(XmlReader reader, Version fileVersion, IProgressProvider progress)
        {
            // Missing attributes leave the current field values, which are the field defaults when
            // called from the reader constructor.
            string attribute = reader.GetAttribute("Namespace");
            if (attribute != null)
            {
                this.nSpace = attribute;
            }
            attribute = reader.GetAttribute("LastWritten");
            if (attribute != null)
            {
                this.lastChange = RemoteSystemConfigInfo.ParseFileTime(attribute);
            }
            attribute = reader.GetAttribute("NetId");
            if (attribute != null)
            {
                this.netId = AmsNetId.Parse(attribute);
            }
            // Reads the text content and moves past the end tag, so the attributes must be read
            // before this call.
            this.tsmFile = reader.ReadElementString();
            // Skips whitespace so the reader rests on the next element or the parent end tag for
            // the collection loop.
            reader.MoveToContent();
            if (progress != null)
            {
                progress.ProgressPercentage = 100;
            }
        }
        /// <summary>
        /// Defines the xml tag for the configuration
        /// </summary>
        public const string XML_SYSTEMCONFIGURATION = "SystemConfiguration";
        private string tsmFile;
        private DateTime lastChange;
        /// <summary>
        /// Defaults are used when the XML omits NetId or Namespace; tsmFile and lastChange stay
        /// null and MinValue.
        /// </summary>
        private AmsNetId netId = AmsNetId.Empty;
        private string nSpace = string.Empty;
    }
}
