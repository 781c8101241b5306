/*
 * Holds a target's hardware description: model, serial number, CPU version, production date and
 * processor architecture. Values come from the public constructor or from a Hardware XML element.
 * That element is parsed with the same forward-only child loop as the features reader, which hands
 * this class the reader at that element. Absent tags leave the defaults: serial -1, version 0.0,
 * DateTime.MinValue and Unknown architecture.
 */
namespace TwinCAT.Utilities
{
    using System;
    using System.Xml;

    /// <summary>
    /// Information about hardware used for current TwinCAT execution.
    /// </summary>
    /// <threadsafety static="true" instance="true" />
    public class TargetHardwareInfo
    {
        /// <summary>XML tag for Model member.</summary>
        private const string XML_MODEL = "Model";
        private const string XML_SerialNo = "SerialNo";
        private const string XML_CPUVersion = "CPUVersion";
        private const string XML_DATE = "Date";
        public const string XML_HARDWARE = "Hardware";
        private const string XML_CPUArchitecture = "CPUArchitecture";
        /// <summary>
        /// Shared instance from the private constructor, holding only the field defaults below.
        /// </summary>
        private static readonly TargetHardwareInfo s_empty = new TargetHardwareInfo();
        private string _model = string.Empty;
        /// <summary>
        /// -1 marks a serial number that was never read; a failed parse stores 0 instead.
        /// </summary>
        private int _serialNumber = -1;
        private Version _cpuVersion = new Version();
        private DateTime _productionDate = DateTime.MinValue;
        private CPUArchitecture _cpuArchitecture = CPUArchitecture.Unknown;
        private TargetHardwareInfo()
        { }
        /// <summary>
        /// Gets the empty <see cref="TargetHardwareInfo" /> object.
        /// </summary>
        public static TargetHardwareInfo Empty
        {
            get { return s_empty; }
        }
        /// <summary>
        /// Sets every field directly from the arguments.
        /// </summary>
        public TargetHardwareInfo(CPUArchitecture cpuArchitecture, Version cpuVersion, string model, DateTime productionDate, int serialNumber)
        {
            this._cpuArchitecture = cpuArchitecture;
            this._cpuVersion = cpuVersion;
            this._model = model;
            this._productionDate = productionDate;
            this._serialNumber = serialNumber;
        }

        public override string ToString()
        {
            // The date uses the current culture's short date pattern; the CPU version is not
            // included.
            return $"Model: {_model} (Arch:{_cpuArchitecture}, Serial:{_serialNumber}, Date:{_productionDate:d})";
        }

        /// <summary>
        /// Creates a new instance.
        /// </summary>
        public TargetHardwareInfo(XmlReader reader)
        {
            // The reader must be on a Hardware start element, otherwise ArgumentException is
            // thrown.
            if ((reader.NodeType != XmlNodeType.Element) || (reader.Name != XML_HARDWARE))
            {
                throw new ArgumentException();
            }

            // Captured before ReadStartElement; a self-closing <Hardware/> leaves all defaults.
            var isEmptyElement = reader.IsEmptyElement;
            reader.ReadStartElement();
            reader.MoveToContent();
            if (isEmptyElement)
            {
                return;
            }

            while (!reader.EOF)
            {
                if ((reader.NodeType == XmlNodeType.EndElement) && (reader.Name == XML_HARDWARE))
                {
                    reader.ReadEndElement();
                    reader.MoveToContent();
                    return;
                }

                if (reader.NodeType != XmlNodeType.Element)
                {
                    reader.Read();
                    reader.MoveToContent();
                    continue;
                }

                if (reader.Name == XML_MODEL)
                {
                    this._model = reader.ReadElementString();
                    reader.MoveToContent();
                }
                else if (reader.Name == XML_SerialNo)
                {
                    // TryParse's return value is ignored. On failure it sets the out value to 0,
                    // so a non-numeric SerialNo replaces the -1 default with 0.
                    int.TryParse(reader.ReadElementString(), out _serialNumber);
                    reader.MoveToContent();
                }
                else if (reader.Name == XML_CPUVersion)
                {
                    var value = reader.ReadElementString();
                    // Version needs at least major.minor: "1.2" parses, while "3" or empty text
                    // throws and aborts the whole read.
                    this._cpuVersion = new Version(value);
                    reader.MoveToContent();
                }
                else if (reader.Name == XML_DATE)
                {
                    var value = reader.ReadElementString();
                    var dateTime = DateTime.MinValue;
                    // Parsed with the current culture; unparsable text keeps the previous date.
                    if (DateTime.TryParse(value, out dateTime))
                    {
                        this._productionDate = dateTime;
                    }
                    reader.MoveToContent();
                }
                else if (reader.Name == XML_CPUArchitecture)
                {
                    string value = reader.ReadElementString();
                    // The text must be an integer, or FormatException is thrown. Any integer is
                    // cast, so "99" yields an architecture value with no named member.
                    this._cpuArchitecture = (CPUArchitecture)int.Parse(value);
                    reader.MoveToContent();
                }
                else
                {
                    // Unknown children are skipped with their subtree. MoveToElement does not
                    // advance past whitespace, which the non-element branch then consumes on the
                    // next pass.
                    reader.Skip();
                    reader.MoveToElement();
                }
            }
        }

        /// <summary>
        /// Gets the target system model.
        /// </summary>
        public string Model
        {
            get
            {
                return _model;
            }
        }

        /// <summary>
        /// Gets the target system serial number.
        /// </summary>
        public int SerialNumber
        {
            get
            {
                return _serialNumber;
            }
        }

        /// <summary>
        /// Gets the target system version.
        /// </summary>
        public Version CPUVersion
        {
            get
            {
                return _cpuVersion;
            }
        }

        /// <summary>
        /// Gets the target system production date.
        /// </summary>
        public DateTime ProductionDate
        {
            get
            {
                return _productionDate;
            }
        }

        /// <summary>
        /// Gets the target system processor architecture.
        /// </summary>
        public CPUArchitecture CPUArchitecture
        {
            get
            {
                return _cpuArchitecture;
            }
        }
    }
}
