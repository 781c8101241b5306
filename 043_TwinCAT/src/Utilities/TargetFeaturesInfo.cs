/*
 * Describes a target system's TwinCAT level, AMS NetId, installed driver names and hardware, taken
 * either from constructor arguments or from a TargetFeatures XML element. The reading constructor
 * walks the element's children forward-only. It hands the Drivers element to readDrivers and the
 * Hardware element to TargetHardwareInfo's reading constructor. Each of these leaves the reader on
 * the content after its own end tag, so the calling loop can carry on. Children that are missing
 * leave the field initializers' defaults in place.
 */
namespace TwinCAT.Utilities
{
    using System;
    using System.Globalization;
    using System.Collections.Generic;
    using TwinCAT.Ads;
    using TwinCAT.Utilities.Properties;
    using System.Xml;

    /// <summary>
    ///    Represents the TargetFeaturesInfo-object.
    /// </summary>
    /// <threadsafety static="true" instance="true" />
    public class TargetFeaturesInfo
    {
        /// <summary>
        /// Constant for the xml tag to suspend/persit the <see cref="TargetFeaturesInfo" /> class instance.
        /// </summary>
        public const string XML_TARGETFEATURES = @"TargetFeatures";
        /// <summary>XML tag for Level member.</summary>
        private const string XML_LEVEL = "Level";
        /// <summary>XML tag for Drivers member.</summary>
        private const string XML_DRIVERS = "Drivers";
        /// <summary>XML tag for Driver element.</summary>
        private const string XML_DRIVER = "Driver";
        /// <summary>
        /// Target NetId
        /// </summary>
        private const string XML_NETID = @"NetId";


        /// <summary>
        /// Creates an empty TargetFeaturesInfo.
        /// </summary>
        private TargetFeaturesInfo()
        { }

        /// <summary>
        ///  Accesses the Empty instance
        /// </summary>
        public static TargetFeaturesInfo Empty
        {
            get
            {
                // Shared instance built by the private constructor, so it holds only the field
                // defaults; its Drivers list is the same object for every caller.
                return s_empty;
            }
        }

        /// <summary>
        /// Creates a new instance.
        /// </summary>
        public TargetFeaturesInfo(AmsNetId netId, string twinCATLevel)
        {
            // The new list replaces the one created by the field initializer.
            _drivers = new List<string>();
            this._level = twinCATLevel;
            _netId = netId;
            // Unlike the field default TargetHardwareInfo.Empty, this sets an x86 placeholder with
            // version 0.0, an empty model, the minimum date and serial 0.
            this._targetHardware = new TargetHardwareInfo(CPUArchitecture.IntelX86, new Version(), string.Empty, DateTime.MinValue, 0);
        }

        /// <summary>
        ///   Creates a new instance.
        /// </summary>
        public TargetFeaturesInfo(XmlReader reader)
        {
            // The reader must already be on a TargetFeatures start element; anything else throws
            // ArgumentException with no message.
            if ((reader.NodeType != XmlNodeType.Element) || (reader.Name != XML_TARGETFEATURES))
            {
                throw new ArgumentException();
            }

            // Read before ReadStartElement, because afterwards the reader has moved on. A
            // self-closing <TargetFeatures/> has no end tag to wait for, so the instance keeps all
            // its defaults.
            bool isEmptyElement = reader.IsEmptyElement;
            reader.ReadStartElement();
            reader.MoveToContent();
            if (isEmptyElement)
            {
                return;
            }

            // Each pass consumes at least one node, so the loop ends at the matching end tag or at
            // the end of input.
            while(!reader.EOF)
            {
                if ((reader.NodeType == XmlNodeType.EndElement) && (reader.Name == XML_TARGETFEATURES))
                {
                    reader.ReadEndElement();
                    reader.MoveToContent();
                    return;
                }

                // Whitespace, text and comments between children are stepped over one node at a
                // time.
                if (reader.NodeType != XmlNodeType.Element)
                {
                    reader.Read();
                    reader.MoveToContent();
                    continue;
                }

                if (reader.Name == XML_LEVEL)
                {
                    // ReadElementString returns the element's text and moves past its end tag.
                    this._level = reader.ReadElementString();
                    reader.MoveToContent();
                }
                else if (reader.Name == XML_DRIVERS)
                {
                    this.readDrivers(reader);
                }
                else if (reader.Name == XML_NETID)
                {
                    _netId = AmsNetId.Parse(reader.ReadElementString());
                    reader.MoveToContent();
                }
                else if (reader.Name == TargetHardwareInfo.XML_HARDWARE)
                {
                    _targetHardware = new TargetHardwareInfo(reader);
                }
                else
                {
                    // Unknown children are skipped together with their subtree, so added tags do
                    // not break reading.
                    reader.Skip();
                    reader.MoveToContent();
                }

            }
        }


        /// <summary>
        /// Gets the current level for TwinCAT.
        /// </summary>
        public string Level
        {
            get
            {
                return _level;
            }
        }

        /// <summary>
        /// Gets the NetId of target.
        /// </summary>
        public AmsNetId NetId
        {
            get
            {
                return _netId;
            }
        }

        /// <summary>
        /// Gets a list of installed drivers on the specified target system.
        /// </summary>
        public List<string> Drivers
        {
            get
            {
                // The list itself is returned, so changes made by a caller change this instance.
                return _drivers;
            }
        }

        /// <summary>
        /// Gets the target hardware in which TwinCAT I/O is running on.
        /// </summary>
        public TargetHardwareInfo TargetHardware
        {
            get
            {
                return _targetHardware;
            }
        }

        public override string ToString()
        {
            // With Level "Run" this yields "Level: Run".
            return String.Format(CultureInfo.CurrentCulture, "{0}: {1}", new object[] { XML_LEVEL, this.Level });
        }

        private void readDrivers(XmlReader reader)
        {
            // Same entry check and loop shape as the reading constructor, limited to Driver
            // children. Their texts are appended in document order, and an empty <Drivers/> adds
            // nothing.
            if ((reader.NodeType != XmlNodeType.Element) || (reader.Name != XML_DRIVERS))
            {
                throw new ArgumentException();
            }

            bool isEmptyElement = reader.IsEmptyElement;
            reader.ReadStartElement();
            reader.MoveToContent();
            if (isEmptyElement)
            {
                return;
            }

            while (!reader.EOF)
            {
                if ((reader.NodeType == XmlNodeType.EndElement) && (reader.Name == XML_DRIVERS))
                {
                    reader.ReadEndElement();
                    reader.MoveToContent();
                    return;
                }

                // Read drivers :
                if (reader.NodeType != XmlNodeType.Element)
                {
                    reader.Read();
                    reader.MoveToContent();
                    continue;
                }

                if (reader.Name == XML_DRIVER)
                {
                    string driver = reader.ReadElementString();
                    reader.MoveToContent();
                    this._drivers.Add(driver);
                }
                else
                {
                    reader.Skip();
                    reader.MoveToContent();
                }

            }
        }


        private static readonly TargetFeaturesInfo s_empty = new TargetFeaturesInfo();

        private string _level = string.Empty;
        private AmsNetId _netId = AmsNetId.Empty;
        private List<string> _drivers = new List<string>();
        /// <summary>
        /// Internal rather than private, so other code in the assembly can set the hardware after
        /// construction.
        /// </summary>
        internal TargetHardwareInfo _targetHardware = TargetHardwareInfo.Empty;
    }
}
