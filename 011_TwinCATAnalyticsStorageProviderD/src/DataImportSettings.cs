using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Text;
using System.Xml.Serialization;
using TwinCAT.Analytics.StorageProvider.ASP_Enum;

namespace TwinCAT.Analytics.StorageProvider.DataImport
{
    /// <summary>
    /// Settings class to transport data import settings to importer
    /// </summary>
    public class DataImportSettings
    {
        /// <summary>
        /// Serializes the public properties of this type; Location is excluded by XmlIgnore, so
        /// settings files never carry it.
        /// </summary>
        private XmlSerializer Serializer = new XmlSerializer(typeof(DataImportSettings));

        /// <summary>
        /// Initialize empty
        /// </summary>
        public DataImportSettings()
        {
            // Use empty location for spawning
            Location = new TwinCAT.IoT.Communication.PayLoad.GeoData();
        }

        /// <summary>
        /// Initialize from existing settings file
        /// </summary>
        /// <param name="filePath"></param>
        public DataImportSettings(string filePath)
        {
            // If the file does not exist, the properties keep their defaults and Location stays
            // null.
            Read(filePath);
        }

        /// <summary>
        /// Source data type 
        /// </summary>
        public DataImportType SourceDataType { get; set; }
        /// <summary>
        /// Path to the source data
        /// </summary>
        public string SourceDataPath { get; set; }
        /// <summary>
        /// Copy the source files during import operation
        /// </summary>
        public bool CopySourceData { get; set; }
        /// <summary>
        /// User Storage Class
        /// </summary>
        public eStoreType TargetStoreType { get; set; }
        /// <summary>
        /// Store GUID
        /// </summary>
        public Guid TargetStore { get; set; }
        /// <summary>
        /// System ID to store
        /// </summary>
        public Guid SystemID { get; set; }
        /// <summary>
        /// Systm ID alias identifier
        /// </summary>
        public string SystemIDAlias { get; set; }
        /// <summary>
        /// Topic identifier
        /// </summary>
        public string Topic { get; set; }
        /// <summary>
        /// Recording alias identifier
        /// </summary>
        public string RecordingAlias { get; set; }
        /// <summary>
        /// Unique record identifier
        /// </summary>
        public string RecordName { get; set; }
        /// <summary>
        /// Target cycle time
        /// </summary>
        public ulong CycleTime { get; set; }
        /// <summary>
        /// Target data size per cycle
        /// </summary>
        public uint DataSize { get; set; }
        /// <summary>
        /// Source identifier
        /// </summary>
        public string Source { get; set; }
        /// <summary>
        /// Locaition of the target system
        /// </summary>
        [XmlIgnore()]
        public TwinCAT.IoT.Communication.PayLoad.GeoData Location { get; set; }

        /// <summary>
        /// Called after deserialization to make sure the location object is not null to prevent NullReferenceExceptions
        /// </summary>
        /// <param name="context"></param>
        [OnDeserialized]
        void OnDeserialized(StreamingContext context)
        {
            //Sometimes issues with deserialization of object if it is not serializable. Make sure this is not null to prevent NullReferenceExceptions
            if (Location == null)
            {
                Location = new TwinCAT.IoT.Communication.PayLoad.GeoData();
            }
        }

        /// <summary>
        /// The current settings as string
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            return $"SourceDataType: {SourceDataType}, " +
               $"SourceDataPath: {SourceDataPath}, " +
               $"CopySourceData: {CopySourceData}, " +
               $"TargetStoreType: {TargetStoreType}, " +
               $"TargetStore: {TargetStore}, " +
               $"SystemID: {SystemID}, " +
               $"SystemIDAlias: {SystemIDAlias}, " +
               $"Source: {Source}, " +
               $"Topic: {Topic}, " +
               $"RecordingAlias: {RecordingAlias}, " +
               $"RecordName: {RecordName}, " +
               $"CycleTime: {CycleTime}, " +
               $"DataSize: {DataSize}, " +
               $"Location: ({Location?.Address}, {Location?.Latitude}, {Location?.Longitude})";
        }

        /// <summary>
        /// Convert the settings to command line arguments. 
        /// Either with parameters or with settings path
        /// </summary>
        /// <param name="settingsPath"></param>
        /// <returns></returns>
        public string ToArguments(string settingsPath = null)
        {
            string args = "";
            // A settings path overrides everything: only -settingspath is emitted, and the
            // receiving side reads the rest from that file.
            if (!string.IsNullOrWhiteSpace(settingsPath))
            {
                args = $"-settingspath {Quote(settingsPath)}";
                return args;
            }
            args += $"-sourcedatatype \"{SourceDataType}\"";
            // Source path and copy flag apply only to AnalyticsFile sources.
            if (SourceDataType == DataImportType.AnalyticsFile)
            {
                args += $" -sourcedatapath {Quote(SourceDataPath)}";
                args += $" -copysourcedata \"{CopySourceData.ToString()}\"";
            }
            args += $" -targetstoretype \"{TargetStoreType}\"";
            args += $" -targetstore \"{TargetStore}\"";
            args += $" -systemid \"{SystemID}\"";
            args += $" -systemidalias {Quote(SystemIDAlias)}";
            args += $" -source {Quote(Source)}";
            args += $" -topic {Quote(Topic)}";
            args += $" -recordingalias {Quote(RecordingAlias)}";
            args += $" -recordname {Quote(RecordName)}";
            args += $" -cycletime \"{CycleTime}\"";
            args += $" -datasize \"{DataSize}\"";
            // A null Location is written as the values of an empty GeoData rather than failing.
            var loc = Location ?? new TwinCAT.IoT.Communication.PayLoad.GeoData();
            args += $" -location_address {Quote(loc.Address)}";
            args += $" -location_latitude {Quote(loc.Latitude)}";
            args += $" -location_longitude {Quote(loc.Longitude)}";

            return args;
        }

        /// <summary>
        /// Quotes a value as a single command line argument, escaping quotes and trailing backslashes
        /// </summary>
        private static string Quote(string value)
        {
            // Follows the Windows command-line rules, where backslashes are literal unless they
            // come before a quote.
            var sb = new StringBuilder("\"");
            int backslashes = 0;
            foreach (char c in value ?? "")
            {
                if (c == '\\')
                {
                    backslashes++;
                    continue;
                }
                // Backslashes before a quote are doubled and one more escapes the quote itself:
                // a\"b becomes "a\\\"b"; elsewhere they pass through unchanged.
                sb.Append('\\', c == '"' ? backslashes * 2 + 1 : backslashes);
                backslashes = 0;
                sb.Append(c);
            }
            // Trailing backslashes are doubled so the closing quote is not escaped: C:\data\
            // becomes "C:\data\\". A null value gives "".
            sb.Append('\\', backslashes * 2);
            sb.Append('"');
            return sb.ToString();
        }

        /// <summary>
        /// Creates a settings object from the given arguments
        /// The expected arguments can be found in the ToArguments code location.
        /// </summary>
        /// <param name="args"></param>
        public void FromArguments(string[] args)
        {
            Dictionary<string, string> argDict = new Dictionary<string, string>();
            string lastArg = null;
            bool lastHasValue = true;
            foreach (string arg in args)
            {
                // A token starting with '-' becomes a lowercased switch unless the previous switch
                // has no value yet; the tokens after it form its value.
                if (arg.StartsWith("-") && lastHasValue)
                {
                    lastHasValue = false;
                    lastArg = arg.ToLower();
                    // A repeated switch throws ArgumentException from Add; a value before any
                    // switch throws, since the key is then null.
                    argDict.Add(lastArg, "");
                }
                else
                {
                    if (argDict[lastArg].Length > 0)
                    {
                        // Tokens split apart by the command line are rejoined with single spaces,
                        // so an unquoted "a  b" comes back as "a b".
                        argDict[lastArg] += " ";
                    }
                    argDict[lastArg] += arg;
                    lastHasValue = true;
                }
            }

            // Mirrors ToArguments: with a settings path, all other switches are ignored.
            if (argDict.ContainsKey("-settingspath"))
            {
                Read(argDict["-settingspath"]);
                return;
            }

            foreach (var arg in argDict)
            {
                // Unknown switches are ignored; malformed numbers, GUIDs, booleans or enum names
                // throw from their Parse calls.
                switch (arg.Key)
                {
                    case "-sourcedatatype":
                        SourceDataType = (DataImportType)Enum.Parse(typeof(DataImportType), arg.Value);
                        break;
                    case "-sourcedatapath":
                        SourceDataPath = arg.Value;
                        break;
                    case "-copysourcedata":
                        CopySourceData = bool.Parse(arg.Value);
                        break;
                    case "-targetstoretype":
                        TargetStoreType = (eStoreType)Enum.Parse(typeof(eStoreType), arg.Value);
                        break;
                    case "-targetstore":
                        TargetStore = Guid.Parse(arg.Value);
                        break;
                    case "-systemid":
                        SystemID = Guid.Parse(arg.Value);
                        break;
                    case "-systemidalias":
                        SystemIDAlias = arg.Value;
                        break;
                    case "-source":
                        Source = arg.Value;
                        break;
                    case "-topic":
                        Topic = arg.Value;
                        break;
                    case "-recordingalias":
                        RecordingAlias = arg.Value;
                        break;
                    case "-recordname":
                        RecordName = arg.Value;
                        break;
                    case "-cycletime":
                        CycleTime = ulong.Parse(arg.Value);
                        break;
                    case "-datasize":
                        DataSize = uint.Parse(arg.Value);
                        break;
                    case "-location_address":
                        // Requires a non-null Location, as set by the parameterless constructor;
                        // the file-path constructor leaves it null when the file is missing.
                        Location.Address = arg.Value;
                        break;
                    case "-location_latitude":
                        Location.Latitude = arg.Value;
                        break;
                    case "-location_longitude":
                        Location.Longitude = arg.Value;
                        break;
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// Write settings to the given path
        /// </summary>
        /// <param name="filePath"></param>
        public void Write(string filePath)
        {
            if (!string.IsNullOrEmpty(Path.GetDirectoryName(filePath)) && !Directory.Exists(Path.GetDirectoryName(filePath)))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(filePath));
            }
            using (StreamWriter sw = new StreamWriter(File.Open(filePath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read)))
            {
                // OpenOrCreate keeps the existing bytes, so the file is truncated first; otherwise
                // a shorter new document would leave the tail of the old one behind.
                sw.BaseStream.SetLength(0);
                Serializer.Serialize(sw, this);
                sw.Close();
            }
        }

        private bool Read(string path)
        {
            DataImportSettings settings;
            if (File.Exists(path))
            {
                using (FileStream fs = File.Open(path, FileMode.Open, FileAccess.Read))
                {
                    settings = (DataImportSettings)Serializer.Deserialize(fs);
                    // Copy writes the loaded values into this instance, so the object being
                    // constructed takes them over; it always returns true.
                    return settings.Copy(this);
                }
            }
            else
            {
                return false;
            }

        }

        /// <summary>
        /// Copies from this instance into the given one; Location is rebuilt field by field into a
        /// new GeoData, so the two objects never share it.
        /// </summary>
        private bool Copy(DataImportSettings settings)
        {
            settings.SourceDataType = SourceDataType;
            settings.SourceDataPath = SourceDataPath;
            settings.CopySourceData = CopySourceData;
            settings.TargetStoreType = TargetStoreType;
            settings.TargetStore = TargetStore;
            settings.SystemID = SystemID;
            settings.SystemIDAlias = SystemIDAlias;
            settings.Source = Source;
            settings.Topic = Topic;
            settings.RecordingAlias = RecordingAlias;
            settings.RecordName = RecordName;
            settings.CycleTime = CycleTime;
            settings.DataSize = DataSize;
            var locPath = Location ?? new TwinCAT.IoT.Communication.PayLoad.GeoData();
            settings.Location = new TwinCAT.IoT.Communication.PayLoad.GeoData()
            {
                Address = locPath.Address,
                Latitude = locPath.Latitude,
                Longitude = locPath.Longitude
            };

            return true;
        }
    }


    /// <summary>
    /// Defines the import data source type
    /// </summary>
    public enum DataImportType
    {
        /// <summary>
        /// Analytics import file type
        /// </summary>
        AnalyticsFile,
    }
}
