/*
 * Holds the descriptive data of one route target: its type, TwinCAT version, features, hardware,
 * OS image, fingerprint, platform and system ids. It can be built from a route alone, which takes
 * the version and OS image from broadcast route data, or from a "TcTargetDesc" XML element. In the
 * XML case a forward-only reader is walked and the child elements are handed to the feature,
 * hardware and OS image parsers. The fingerprint, platform and ids are filled in later through
 * setters. SetOperatingSystem and SetTargetVersion keep _targetVersion and the OS image's version
 * in step.
 */
using System;
using System.Diagnostics;
using TwinCAT.Ads;
using System.Xml;
using System.ComponentModel;

namespace TwinCAT.Utilities
{
    /// <summary>
    /// DetailedTargetInfo
    /// </summary>
    [DebuggerDisplay("{NetId} : FingerPrint: {FingerPrint} ({TargetType} {Platform})")]
    public class DetailedTargetInfo
    {
        const string XML_ROOT = "TcTargetDesc";
        const string XML_TARGETTYPE = "TargetType";
        const string XML_TARGETVERSION = "TargetVersion";
        const string XML_VERSION = "Version";
        const string XML_REVISION = "Revision";
        const string XML_BUILD = "Build";

        IRoute _target;
        bool _userModeRuntime = false;
        Guid _systemId;
        Guid _volumeSystemId;

        string _targetType = string.Empty;
        /// <summary>
        /// An empty Version (0.0) stands for an unknown version, and readTargetVersion falls back
        /// to it when any of its three numbers is missing.
        /// </summary>
        Version _targetVersion = new Version();
        /// <summary>
        /// These start as Empty instances, so the properties return an object when the route
        /// constructor is used or the XML lacks the element.
        /// </summary>
        TargetFeaturesInfo _targetFeatures = TargetFeaturesInfo.Empty;
        TargetHardwareInfo _targetHardware = TargetHardwareInfo.Empty;
        OSImageInfo _osImage = OSImageInfo.Empty;
        string _fingerPrint = "";
        string _platform = "";

        public DetailedTargetInfo(IRoute target)
        {
            if (target == null)
            {
                throw new ArgumentNullException("target", "Cannot create 'DetailedTargetInfo' object.");
            }
            _target = target;

            // Loopback and local targets are replaced by RegisteredRoute.Local. Anything else is
            // kept as given.
            if (target.IsLoopback || target.IsLocal)
            {
                _target = RegisteredRoute.Local;
            }
            else
            {
                _target = target;
            }

            // This is checked after the local substitution, so the version and OS image come from
            // the broadcast data only when the remaining route is a broadcast route; otherwise
            // they keep their defaults.
            if (_target is IBroadcastRoute broadcast)
            {
                _targetVersion = broadcast.TcVersion;
                _osImage = new OSImageInfo(broadcast.Name, string.Empty, string.Empty, broadcast.RTSystem);
            }

        }

        /// <summary>
        /// Initializes an instance of the <see cref="DetailedTargetInfo" /> class.
        /// </summary>
        /// <param name="target">The target.</param>
        /// <param name="reader">The xml reader.</param>
        public DetailedTargetInfo(IRoute target, XmlReader reader)
        {
            // Unlike the route constructor, this one applies no null check and no local
            // substitution to target; with a null target, NetId yields null.
            _target = target;

            if (reader == null)
            {
                throw new ArgumentNullException("reader");
            }
            // Precondition: the reader must already sit on the TcTargetDesc start element itself,
            // otherwise an ArgumentException without a message is thrown.
            if(reader.NodeType != XmlNodeType.Element || reader.Name != XML_ROOT)
            {
                throw new ArgumentException();
            }
            // IsEmptyElement must be captured before ReadStartElement moves the reader on; for an
            // empty TcTargetDesc element the constructor returns with all defaults and expects no
            // end tag.
            bool isEmptyElement = reader.IsEmptyElement;
            reader.ReadStartElement(); // TcTargetDesc;
            reader.MoveToContent();
            if (isEmptyElement) return;
            // Every branch advances the reader, by consuming an element or by Read or Skip, so the
            // loop always makes progress; it stops at the matching end tag or at the end of input.
            while (!reader.EOF)
            {
                if (reader.NodeType == XmlNodeType.EndElement && reader.Name == XML_ROOT)
                {
                    reader.ReadEndElement();
                    reader.MoveToContent();
                    break;
                }
                else if (reader.NodeType == XmlNodeType.Element && reader.Name == XML_TARGETTYPE)
                {
                    // The attribute is read before ReadElementString moves past the element; an
                    // unparsable value leaves _userModeRuntime false, because TryParse writes
                    // false on failure.
                    string userMode = reader.GetAttribute("IsUsermodeRuntime");
                    if (userMode != null) bool.TryParse(userMode, out _userModeRuntime);

                    _targetType = reader.ReadElementString();
                    reader.MoveToContent();
                }
                else if (reader.NodeType == XmlNodeType.Element && reader.Name == XML_TARGETVERSION)
                {
                    this.readTargetVersion(reader);
                }
                else if (reader.NodeType == XmlNodeType.Element && reader.Name == "TargetFeatures")
                {
                    // The child parsers get the reader on their start element and must consume it
                    // for the loop to continue.
                    _targetFeatures = new TargetFeaturesInfo(reader);
                }
                else if (reader.NodeType == XmlNodeType.Element && reader.Name == "Hardware")
                {
                    _targetHardware = new TargetHardwareInfo(reader);
                }
                else if (reader.NodeType == XmlNodeType.Element && reader.Name == "OsImage")
                {
                    // The OS image parser receives the version read so far, so it only sees the
                    // real version when TargetVersion comes earlier in the document.
                    _osImage = new OSImageInfo(reader, _targetVersion);
                }
                else if (reader.NodeType == XmlNodeType.Element)
                {
                    // Unknown elements are skipped together with their whole subtree.
                    reader.Skip();
                    reader.MoveToContent();
                }
                else
                {
                    reader.Read();
                    reader.MoveToContent();
                }
            }
            // Hardware and features are reconciled here: missing hardware is taken from the
            // features, and otherwise the parsed hardware is written into the features so that
            // both refer to one object.
            if (_targetHardware == null && _targetFeatures != null)
            {
                _targetHardware = _targetFeatures.TargetHardware;
            }
            else if (_targetFeatures != null)
            {
                _targetFeatures._targetHardware = _targetHardware;
            }
        }

        #region Others
        public override string ToString()
        {
            return $"{NetId}: Fingerprint '{FingerPrint}', TargetType '{TargetType}', Platform '{Platform}'";
        }
        /// <summary>
        /// Reads the current version.
        /// </summary>
        /// <param name="reader">The reader.</param>
        void readTargetVersion(XmlReader reader)
        {
            // This has the same precondition as the constructor: the reader must be on the
            // TargetVersion start element.
            if (reader.NodeType != XmlNodeType.Element || reader.Name != XML_TARGETVERSION)
            {
                throw new ArgumentException();
            }
            bool isEmptyElement = reader.IsEmptyElement;
            reader.ReadStartElement(); // XML_TARGETVERSION;
            reader.MoveToContent();
            // -1 marks a number that has not been found yet.
            int major = -1;
            int minor = -1;
            int build = -1;
            // An empty TargetVersion element returns early and leaves _targetVersion as it was.
            if (isEmptyElement) return;
            while (!reader.EOF)
            {
                if (reader.NodeType == XmlNodeType.EndElement && reader.Name == XML_TARGETVERSION)
                {
                    reader.ReadEndElement();
                    reader.MoveToContent();
                    break;
                }
                else if (reader.NodeType == XmlNodeType.Element && reader.Name == XML_VERSION)
                {
                    // The Version element gives the major number, Revision the minor and Build the
                    // build; int.Parse throws on non-numeric text, and the exception propagates
                    // out of the constructor.
                    major = int.Parse(reader.ReadElementString());
                    reader.MoveToContent();
                }
                else if (reader.NodeType == XmlNodeType.Element && reader.Name == XML_REVISION)
                {
                    minor = int.Parse(reader.ReadElementString());
                    reader.MoveToContent();
                }
                else if (reader.NodeType == XmlNodeType.Element && reader.Name == XML_BUILD)
                {
                    build = int.Parse(reader.ReadElementString());
                    reader.MoveToContent();
                }
                else if (reader.NodeType == XmlNodeType.Element)
                {
                    reader.Skip();
                    reader.MoveToContent();
                }
                else
                {
                    reader.Read();
                    reader.MoveToContent();
                }
            }

            // All three numbers are required; for example, Version 3, Revision 1 and Build 4024
            // give 3.1.4024, while a missing Build gives 0.0.
            if (major != -1 && minor != -1 && build != -1)
            {
                _targetVersion = new Version(major, minor, build);
            }
            else
            {
                _targetVersion = new Version();
            }
        }
        #endregion // Others

        public IRoute Target
        {
            get
            {
                return _target;
            }
        }

        public AmsNetId NetId
        {
            get
            {
                // The null-conditional returns null when no target is set, which only the XML
                // constructor allows.
                return _target?.NetId;
            }
        }

        public string TargetType
        {
            get
            {
                return _targetType;
            }
        }

        public bool UserModeRuntime
        {
            get
            {
                return _userModeRuntime;
            }
        }


        public Version TargetVersion
        {
            get
            {
                return _targetVersion;
            }
        }


        public TargetFeaturesInfo TargetFeatures
        {
            get
            {
                return _targetFeatures;
            }
        }


        public TargetHardwareInfo TargetHardware
        {
            get
            {
                return _targetHardware;
            }
        }

        public OSImageInfo OsImage
        {
            get
            {
                return _osImage;
            }
        }

        /// <summary>
        /// The OS image is updated first and the version is then taken from rtSystem, so the two
        /// agree afterwards.
        /// </summary>
        public void SetOperatingSystem(RTOperatingSystem rtSystem)
        {
            _osImage.SetOperatingSystem(rtSystem);
            _targetVersion = rtSystem.TcVersion;
        }
        /// <summary>
        /// This works in the opposite direction from SetOperatingSystem and needs the OS image to
        /// have a non-null RTOperatingSystem.
        /// </summary>
        public void SetTargetVersion(Version version)
        {
            _targetVersion = version;
            _osImage.RTOperatingSystem.SetTwinCATVersion(version);
        }



        /// <summary>
        /// Gets the Fingerprint string.
        /// </summary>
        /// <value>The finger print.</value>
        public string FingerPrint
        {
            get
            {
                return _fingerPrint;
            }
        }


        /// <summary>
        /// Sets the finger print.
        /// </summary>
        /// <param name="fingerPrint">The finger print.</param>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public void SetFingerPrint(string fingerPrint)
        {
            _fingerPrint = fingerPrint;
        }


        /// <summary>
        /// Gets the platform.
        /// </summary>
        /// <value>The platform.</value>
        public string Platform
        {
            get
            {
                return _platform;
            }
        }


        /// <summary>
        /// Sets the platform.
        /// </summary>
        /// <param name="platform">The platform.</param>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public void SetPlatform(string platform)
        {
            _platform = platform;
        }


        /// <summary>
        /// Gets the system id.
        /// </summary>
        /// <value>The system id.</value>
        public Guid SystemId
        {
            get
            {
                return _systemId;
            }
        }
        /// <summary>
        /// Neither constructor sets these ids, so SystemId and VolumeSystemId stay Guid.Empty until
        /// their setters are called.
        /// </summary>
        public void SetSystemId(Guid guid)
        {
            this._systemId = guid;
        }

        /// <summary>
        /// Gets the volume system id.
        /// </summary>
        /// <value>The volume system id.</value>
        public Guid VolumeSystemId
        {
            get
            {
                return _volumeSystemId;
            }
        }

        /// <summary>
        /// Sets the volume system id.
        /// </summary>
        /// <param name="guid">The unique volume identifier.</param>
        public void SetVolumeSystemId(Guid guid)
        {
            this._volumeSystemId = guid;
        }
    }
}
