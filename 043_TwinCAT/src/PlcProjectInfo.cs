/*
 * Describes a PLC runtime as the target net id and runtime inherited from PlcInfo, plus a required
 * project name and an optional display hint name. Instances are either built from explicit values,
 * which reject a null or empty project name, or read from an XML element. That element's NetId,
 * ProjectName, Runtime and HintName children may come in any order. Serialize writes the same
 * child names that Deserialize reads, so a written element can be read back. Equality and hashing
 * use only the target and the project name ignoring case; runtime and hint name take no part.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Xml;
using TwinCAT.Core;
using TwinCAT.Ads;

namespace TwinCAT
{
    /// <summary>
    /// Class to save the TwinCAT.Ads.PlcInfo - Ads identifiers TargetNetId and Port - and the HintName of a PLC-Runtime
    /// </summary>
    public class PlcProjectInfo: TwinCAT.Ads.PlcInfo
    {
        /// <summary>
        /// The same element name is used by PlcInfoCollection for each of its child entries.
        /// </summary>
        public const string XML_PLCPROJECTINFO_ROOT	    = "PlcProjectInfo";
        const string XML_TARGETNETID_ELEMENT    = "NetId";
        const string XML_PROJECTNAME_ELEMENT    = "ProjectName";
        const string XML_HINTNAME_ELEMENT       = "HintName";
        const string XML_RUNTIME_ELEMENT        = "Runtime";

        string _projectName                     = string.Empty;
        /// <summary>
        /// Null and empty both mean "no hint"; ToString and Serialize test for either.
        /// </summary>
        string _hintName                        = string.Empty;

        public PlcProjectInfo(AmsNetId netId, string projectName, string hintName, PlcRuntime runtime)
            :base(netId, runtime)
        {
            // hintName is not checked and may be null.
            if (projectName == null)
                throw new ArgumentNullException("projectName");
            if (projectName == string.Empty)
                throw new ArgumentException();
            _projectName = projectName;
            _hintName = hintName;
        }

        public PlcProjectInfo(AmsAddress address, string projectName, string hintName)
            : base(address)
        {
            if (projectName == null)
                throw new ArgumentNullException("projectName");
            if (projectName == string.Empty)
                throw new ArgumentException();
            _projectName = projectName;
            _hintName = hintName;
        }

        public PlcProjectInfo(PlcInfo info, string projectName, string hintName)
            : base(info)
        {
            if (projectName == null)
                throw new ArgumentNullException("projectName");
            if (projectName == string.Empty)
                throw new ArgumentException();
            _projectName = projectName;
            _hintName = hintName;
            
        }

        public PlcProjectInfo(string rootElement, XmlReader reader)
        {
            // Fields missing from the XML keep their defaults. ProjectName then stays empty, which
            // the other constructors would reject.
            Deserialize(rootElement, reader, null);
            _ = _projectName;
            _ = _projectName == string.Empty;
        }


        public string ProjectName
        {
            get { return _projectName; }
        }

        public string HintName
        {
            get { return _hintName; }
        }

        [EditorBrowsable(EditorBrowsableState.Never)]
        public void SetHintName(string hintName)
        {
            // No check is done here. A null or empty value makes ToString fall back to the project
            // name and makes Serialize leave HintName out.
            _hintName = hintName;
        }

        public override string ToString()
        {
            // Gives the net id, a colon, the hint name and the runtime in parentheses. The project
            // name takes the hint's place when the hint is null or empty.
            if (_hintName != null && _hintName != string.Empty)
                return String.Format(CultureInfo.InvariantCulture, "{0}:{1} ({2})", amsNetId, _hintName, plcRuntime);
            else
                return String.Format(CultureInfo.InvariantCulture, "{0}:{1} ({2})", amsNetId, _projectName, plcRuntime);
        }

        public void Serialize(string rootElement, XmlWriter writer, IProgressProvider progress)
        {
            writer.WriteStartElement(rootElement);

            writer.WriteElementString(PlcProjectInfo.XML_TARGETNETID_ELEMENT, amsNetId.ToString());
            writer.WriteElementString(PlcProjectInfo.XML_PROJECTNAME_ELEMENT, _projectName);
            // The runtime is written by its enum member name, which Deserialize turns back into a
            // value with Enum.Parse.
            writer.WriteElementString(PlcProjectInfo.XML_RUNTIME_ELEMENT, plcRuntime.ToString());
            // HintName is left out when it is empty. Reading it back then leaves _hintName empty,
            // so a null hint becomes empty after a round trip.
            if (_hintName != null && _hintName != string.Empty)
                writer.WriteElementString(PlcProjectInfo.XML_HINTNAME_ELEMENT, _hintName);
            writer.WriteEndElement();
        }

        protected void Deserialize(string rootElement, XmlReader reader, IProgressProvider progress)
        {
            // The reader must stand on the start tag of rootElement; any other node raises
            // XmlException before anything is read.
            if (reader.NodeType != XmlNodeType.Element || reader.Name != rootElement)
            {
                throw new XmlException();
            }

            reader.ReadStartElement();
            reader.MoveToContent();
            // Children are matched by name, not by position, so their order does not matter. A
            // repeated child overwrites the earlier value.
            while (!reader.EOF)
            {
                if (reader.NodeType == XmlNodeType.EndElement)
                {
                    if (reader.Name == rootElement)
                    {
                        // Consumes the closing tag and moves to the next content node, leaving the
                        // reader on the next sibling for a calling loop such as the one in the
                        // collection.
                        reader.ReadEndElement();
                        reader.MoveToContent();
                        return;
                    }
                }

                if (reader.NodeType == XmlNodeType.Element)
                {
                    if (reader.Name == PlcProjectInfo.XML_TARGETNETID_ELEMENT)
                    {
                        string netId = reader.ReadElementString();
                        amsNetId = AmsNetId.Parse(netId);
                        reader.MoveToContent();
                    }
                    else if (reader.Name == PlcProjectInfo.XML_PROJECTNAME_ELEMENT)
                    {
                        _projectName = reader.ReadElementString();
                        reader.MoveToContent();
                    }
                    else if (reader.Name == PlcProjectInfo.XML_HINTNAME_ELEMENT)
                    {
                        _hintName = reader.ReadElementString();
                        reader.MoveToContent();
                    }
                    else if (reader.Name == PlcProjectInfo.XML_RUNTIME_ELEMENT)
                    {
                        // Enum.Parse is case-sensitive here and throws ArgumentException for a
                        // name that is not a PlcRuntime member; it also accepts numeric strings.
                        plcRuntime = (PlcRuntime)Enum.Parse(typeof(PlcRuntime), reader.ReadElementString());
                        reader.MoveToContent();
                    }
                    else
                    {
                        // Unknown child elements are skipped with their content, so extra data
                        // does not stop the read.
                        reader.Skip();
                        reader.MoveToContent();
                    }
                }
                else
                {
                    reader.Read();
                    reader.MoveToContent();
                }
            }
            
        }

        public override bool Equals(Object obj)
        {
            if (obj == null)
                return false;
            // Requires an exact type match, so a PlcProjectInfo never equals a plain PlcInfo or an
            // instance of a subclass.
            if (GetType() != obj.GetType())
                return false;
            PlcProjectInfo info = (PlcProjectInfo)obj;
            if (!AmsNetId.IsSameTarget(amsNetId, info.amsNetId))
                return false;

            // Runtime and hint name are not compared. Two infos for different runtimes of the same
            // target and project are equal.
            if (StringComparer.OrdinalIgnoreCase.Compare(_projectName, info._projectName) != 0)
                return false;
            return true;
        }

        /// <summary>
        /// Compare and optionally consider the Runtime
        /// </summary>
        public bool Equals(PlcInfo plcInfo, bool runtimeCheck)
        {
            // When true, this defers to the PlcInfo base equality. When false, it uses the
            // override above, which requires plcInfo to be exactly a PlcProjectInfo.
            if (runtimeCheck)
                return base.Equals(plcInfo);

            return this.Equals(plcInfo);
        }

        public static bool operator ==(PlcProjectInfo o1, PlcProjectInfo o2)
        {
            // Object.Equals is used for the null tests because == here would call this operator
            // again.
            if (Object.Equals(o1, null))
                if (Object.Equals(o2, null))
                    return true;
                else
                    return false;
            else
                return o1.Equals(o2);
        }

        public static bool operator !=(PlcProjectInfo o1, PlcProjectInfo o2)
        {
            return !(o1 == o2);
        }

        /// <summary>
        /// Hashes the network ID and the project name ignoring case, as Equals does; 91
        /// works as a multiplier on a start value of 10.
        /// </summary>
        public override int GetHashCode()
        {
            int hash = 10;
            int innerHash = amsNetId.GetHashCode();
            // The first step gives 910 plus the net id hash, and the second multiplies that by 91
            // and adds the name hash. For example, a net id hash of 1 and a name hash of 2 give
            // 911 and then 82903. The int arithmetic wraps on overflow unless checked arithmetic
            // is enabled.
            hash = 91 * hash + innerHash;
            hash = 91 * hash + StringComparer.OrdinalIgnoreCase.GetHashCode(_projectName);
            return hash;
        }

        [EditorBrowsable(EditorBrowsableState.Never)]
        public void SetProjectName(string projectName)
        {
            _projectName = projectName;
        }
    }
}
