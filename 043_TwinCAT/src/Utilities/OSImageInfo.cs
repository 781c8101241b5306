/*
 * Holds the OS image of a target: device, version and level strings plus an RTOperatingSystem. It
 * is built either from values, where null becomes empty, or by reading an OsImage XML element. The
 * element's children fill the strings, and its OsName and OsVersion combine with the caller's
 * TwinCAT version to make the operating system. SetOperatingSystem can replace that system
 * afterwards.
 */
namespace TwinCAT.Utilities
{
    using System;
    using System.Xml;

    /// <summary>
    /// The operating system image of a target (element OsImage of the target description):
    /// image device, version and level, and the runtime operating system.
    /// </summary>
    public class OSImageInfo
    {
        public const string XML_OSIMAGE = "OsImage";
        private const string XML_IMAGEDEVICE = "ImageDevice";
        private const string XML_IMAGEVERSION = "ImageVersion";
        private const string XML_IMAGELEVEL = "ImageLevel";
        private const string XML_OSNAME = "OsName";
        private const string XML_OSVERSION = "OsVersion";

        /// <summary>
        /// One shared instance with all values empty serves as Empty.
        /// </summary>
        private static readonly OSImageInfo s_empty = new OSImageInfo(string.Empty, string.Empty, string.Empty, RTOperatingSystem.Empty);

        private string _imageDevice;
        private string _imageVersion;
        private string _imageLevel;
        private RTOperatingSystem _rtSystem;

        public OSImageInfo(string imageDevice, string imageVersion, string imageLevel, RTOperatingSystem rtSystem)
        {
            _imageDevice = imageDevice ?? string.Empty;
            _imageVersion = imageVersion ?? string.Empty;
            _imageLevel = imageLevel ?? string.Empty;
            _rtSystem = rtSystem ?? RTOperatingSystem.Empty;
        }

        /// <summary>Reads the OsImage element; <paramref name="tcVersion"/> is the target's TwinCAT version.</summary>
        public OSImageInfo(XmlReader reader, Version tcVersion)
            : this(string.Empty, string.Empty, string.Empty, RTOperatingSystem.Empty)
        {
            // The reader must sit on the OsImage start tag; anything else throws before any
            // reading.
            if ((reader.NodeType != XmlNodeType.Element) || (reader.Name != XML_OSIMAGE))
                throw new ArgumentException();

            string osName = string.Empty;
            Version osVersion = new Version();
            // Taken before ReadStartElement, which consumes all of <OsImage/>, so the loop is
            // skipped and the values stay empty.
            bool isEmptyElement = reader.IsEmptyElement;
            reader.ReadStartElement();
            reader.MoveToContent();
            while (!isEmptyElement && !reader.EOF)
            {
                // Consuming the closing tag leaves the reader on the content after OsImage for the
                // caller.
                if ((reader.NodeType == XmlNodeType.EndElement) && (reader.Name == XML_OSIMAGE))
                {
                    reader.ReadEndElement();
                    reader.MoveToContent();
                    break;
                }
                // Text, whitespace and other non-element nodes between the children are stepped
                // over.
                if (reader.NodeType != XmlNodeType.Element)
                {
                    reader.Read();
                    reader.MoveToContent();
                    continue;
                }
                switch (reader.Name)
                {
                    case XML_IMAGEDEVICE: _imageDevice = reader.ReadElementString(); break;
                    case XML_IMAGEVERSION: _imageVersion = reader.ReadElementString(); break;
                    case XML_IMAGELEVEL: _imageLevel = reader.ReadElementString(); break;
                    case XML_OSNAME: osName = reader.ReadElementString(); break;
                    // Text that is not a version makes TryParse set osVersion to null, which the
                    // ?? below turns into 0.0; "abc" gives 0.0.
                    case XML_OSVERSION: Version.TryParse(reader.ReadElementString(), out osVersion); break;
                    // Unknown children are skipped whole, together with anything nested in them.
                    default: reader.Skip(); break;
                }
                reader.MoveToContent();
            }
            // Without an OsName, only the TwinCAT version is passed on; a null tcVersion becomes
            // 0.0 in either case.
            _rtSystem = string.IsNullOrEmpty(osName)
                ? new RTOperatingSystem(tcVersion ?? new Version())
                : new RTOperatingSystem(osName, osVersion ?? new Version(), tcVersion ?? new Version());
        }

        public static OSImageInfo Empty => s_empty;

        public string ImageDevice => _imageDevice;

        public string ImageVersion => _imageVersion;

        public string ImageLevel => _imageLevel;

        public RTOperatingSystem RTOperatingSystem => _rtSystem;

        public void SetOperatingSystem(RTOperatingSystem rtSystem)
        {
            _rtSystem = rtSystem ?? throw new ArgumentNullException(nameof(rtSystem));
        }

        /// <summary>
        /// For example, device "X" and version "2.1" give "X 2.1 (" followed by the operating
        /// system's text and ")".
        /// </summary>
        public override string ToString() => $"{_imageDevice} {_imageVersion} ({_rtSystem})";
    }
}
