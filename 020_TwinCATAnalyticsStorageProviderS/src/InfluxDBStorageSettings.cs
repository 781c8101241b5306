/*
 * Holds the settings of an Influx storage and stores them as XML through the base class's
 * serializer. Only ConnectionString, CreateBucket and Password are persisted. Password is written
 * encrypted, while the plain value stays in _password. The server, port, organisation, bucket,
 * token flag and user name are marked XmlIgnore, so they are not persisted. Read loads a fresh
 * instance from disk and copies it into this one. IdentificationString and GetStorageSpecificInfo
 * both parse ConnectionString by splitting it at '?' and '&'. _Remove deletes the per-GUID
 * management database file.
 */
namespace TwinCAT.Analytics.StorageProvider.Storage.Settings
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Xml.Serialization;

    using TwinCAT.Analytics.StorageProvider.ASP_Enum;
    using TwinCAT.Analytics.StorageProvider.Crypto;
    using TwinCAT.Analytics.StorageProvider.Helper.Definitions;
    using TwinCAT.Analytics.StorageProvider.Helper.Properties;
    using TwinCAT.Analytics.StorageProvider.Logger;
    using TwinCAT.Analytics.StorageProvider.Settings;
    using TwinCAT.IoT;

    [Serializable]
    [StorageType(eStoreType.Influx)]
    public class InfluxDBStorageSettings : SlaveSettings_WithType
    {
        /// <summary>
        /// Define a static Folder for storing all needed Data in Influx Case
        /// We Use Sqlite in this case for storing all necessary Meta Stuff
        /// </summary>
        public static string Influx_SQLite_FolderName = "InfluxDBStorages";
        /// <summary>
        /// Computed once, when the type is initialised, from the configured config folder; later
        /// changes to Influx_SQLite_FolderName do not update it.
        /// </summary>
        public static string Influx_SQLite_FolderPath = Path.Combine(ASPDefinitions.sConfigFolderPath, Influx_SQLite_FolderName);

        public InfluxDBStorageSettings()
            : this("AutoGenInfluxStorage")
        { }

        /// <summary>
        /// Plain text as handed to SetPassword; only the Password property converts it to and from
        /// the encrypted form.
        /// </summary>
        private string _password;
        private TcIoTEncryptionBase encryptionBase = new TcIoTEncryptionBase(new Encryption());


        public string ConnectionString { get; set; } = "";
        /// <summary>
        /// The default maxWriteLength is 800 * 256 = 204800; both it and the fixed 30000 are passed
        /// straight to the base constructor.
        /// </summary>
        public InfluxDBStorageSettings(string name, long maxWriteLength = 800 * 256)
            : base(eStoreType.Influx, name, "", "", new XmlSerializer(typeof(SlaveSettings), extraTypes: new Type[] { typeof(InfluxDBStorageSettings) }), maxWriteLength, 30000)
        { }

        public InfluxDBStorageSettings(Guid storageGuid) : base(storageGuid, new XmlSerializer(typeof(SlaveSettings), extraTypes: new Type[] { typeof(InfluxDBStorageSettings) })) { }


        public InfluxDBStorageSettings(Guid storageGuid, string folderPath)
            : base(storageGuid, folderPath, new XmlSerializer(typeof(SlaveSettings), extraTypes: new Type[] { typeof(InfluxDBStorageSettings) }))
        { }

        public InfluxDBStorageSettings(StorageSetting_V2 storageSettings)
            : base(storageSettings, new XmlSerializer(typeof(SlaveSettings), extraTypes: new Type[] { typeof(InfluxDBStorageSettings) }))
        {
            // Set Only MaxWriteLength because the Connection String has to be built manually
            MaxWriteLen = storageSettings.MaxWriteLen;
        }

        // Constructor with parameters
        public InfluxDBStorageSettings(string server, int port, string organisation, string bucket, bool useTokenAuth, string securityString, string username = "")
            : this("InfluxDB Single Parameter Storage")
        {
            Server = server;
            Port = port;
            Organisation = organisation;
            Bucket = bucket;
            UseTokenAuth = useTokenAuth;
            Username = username;

            SetPassword(securityString);
        }

        // Constructor with parameters
        public InfluxDBStorageSettings(IConnectionString connectionString)
            : this("InfluxDB ConnectionString Storage")
        {
            // When SecurityString is null, SetPassword is skipped and _password keeps its default
            // of null.
            ConnectionString = connectionString.ConnString;

            if (connectionString.SecurityString != null)
            {
                SetPassword(connectionString.SecurityString);
            }
        }


        /// <summary>
        /// Create Bucket (If true bucket will be created otherwise bucket has to exist)
        /// </summary>
        public bool CreateBucket { get; set; }



        /// <summary>
        /// XmlIgnore together with the private setters means these values exist only on instances
        /// built by the parameter constructor; Read and Copy leave them at their defaults.
        /// </summary>
        [XmlIgnore]
        public string Server { get; private set; }

        [XmlIgnore]
        public int Port { get; private set; }

        [XmlIgnore]
        public string Organisation { get; private set; }

        [XmlIgnore]
        public string Bucket { get; private set; }

        [XmlIgnore]
        public bool UseTokenAuth { get; private set; }

        [XmlIgnore]
        public string Username { get; private set; }
        /// <summary>
        /// The XML serializer writes the getter's encrypted text and feeds it back into the setter
        /// on load, so the file never holds the plain password.
        /// </summary>
        public string Password
        {
            get { return encryptionBase.Encrypt(_password); }
            set { _password = encryptionBase.Decrypt(value); }
        }

        public void SetPassword(string password)
        {
            _password = password;
        }

        public string GetPassword()
        {
            return _password;
        }

        public static string CreateConnectionString(string server, int port, string organisation, string bucket, bool useTokenAuth = false, string username = "")
        {
            string connectionString = string.Empty;
            string http = "http://";

            if (server.StartsWith("http"))
            {
                http = "";
            }

            if (useTokenAuth)
            {
                connectionString = $"{http}{server}:{port}?org={organisation}&bucket={bucket}&token=***&";
            }
            else
            {
                connectionString = $"{http}{server}:{port}?org={organisation}&bucket={bucket}&username={username}&password=***&";
            }

            return connectionString;
        }

        public override string IdentificationString
        {
            get
            {
                char[] splits = new char[2] { '?', '&' };

                string[] connStrings = this.ConnectionString.Split(splits, StringSplitOptions.RemoveEmptyEntries);

                if (connStrings.Length >= 4)
                {
                    // The parts are taken by position, without checking their prefixes;
                    // Substring(4), (7) and (9) cut off "org=", "bucket=" and "username=" in turn.
                    // With fewer than four parts the text is "Empty".
                    string idString = $"Server: {connStrings[0]}, Organisation: {connStrings[1].Substring(4)}, Bucket: {connStrings[2].Substring(7)}";

                    if (connStrings[3].StartsWith("token"))
                    {
                        idString += ", Token Authentication";
                    }
                    else
                    {
                        idString += ", User: " + connStrings[3].Substring(9);
                    }

                    return idString;
                }
                else
                {
                    return "Empty";
                }
            }
        }

        public override bool Read(string path)
        {
            // The base call returns a separate deserialised instance; Copy then pushes its values
            // into this object, and a failed copy makes Read return false.
            InfluxDBStorageSettings newSettings = base.Read_return<InfluxDBStorageSettings>(path);
            // A null read returns false.
            if (newSettings == null)
                return false;
            return newSettings.Copy(this);
        }

        public override TcIoTAlySP_StorageSpecificInfo GetStorageSpecificInfo()
        {
            InfluxDBStoreSettingsInfo infoDetails = new InfluxDBStoreSettingsInfo()
            {
                UseTokenAuth = this.UseTokenAuth
            };

            char[] splits = new char[] { '?', '&' };
            // A null ConnectionString becomes an empty string here, so the split yields no parts
            // and only UseTokenAuth is filled in.
            string[] connStrings = (this.ConnectionString ?? string.Empty).Split(splits, StringSplitOptions.RemoveEmptyEntries);

            if (connStrings.Length >= 4)
            {
                infoDetails.Server = connStrings[0];

                // Each field is set only when its part carries the expected prefix, so a part out
                // of order leaves that field null, and the JSON omits it.
                if (connStrings[1].StartsWith("org=", StringComparison.OrdinalIgnoreCase))
                {
                    infoDetails.Organisation = connStrings[1].Substring(4);
                }

                if (connStrings[2].StartsWith("bucket=", StringComparison.OrdinalIgnoreCase))
                {
                    infoDetails.Bucket = connStrings[2].Substring(7);
                }

                // UseTokenAuth is XmlIgnore, so after Read it is false and a username part is
                // still picked up.
                if (!this.UseTokenAuth && connStrings[3].StartsWith("username=", StringComparison.OrdinalIgnoreCase))
                {
                    infoDetails.Username = connStrings[3].Substring(9);
                }
            }

            return infoDetails;
        }
        /// <summary>
        /// Copy the Settings
        /// </summary>
        public bool Copy(InfluxDBStorageSettings settings)
        {
            try
            {
                // The class's own fields are copied only after base.Copy succeeds; an exception
                // from either step is logged and the method returns false.
                if (base.Copy(settings))
                {
                    settings.ConnectionString = this.ConnectionString;
                    settings.CreateBucket = this.CreateBucket;
                    // Going through the property encrypts this object's password and decrypts it
                    // into the target, so the target ends up with the same plain text.
                    settings.Password = this.Password;

                    return true;
                }

            }
            catch (Exception ex)
            {
                ASP_Logging.LogServerError("Could not copy Settings: " + ex.Message);
            }

            return false;
        }

        public override void _Remove()
        {
            try
            {
                // The config guid of the influx store is the connection to the "management Db"
                if ((StorageInfos != null) && (StorageInfos.StorageGUID != Guid.Empty))
                {
                    // The file is named "InfluxDB_<guid>_DataManagement.db" inside the Influx
                    // folder. Nothing happens when the GUID is empty or the file does not exist.
                    if (File.Exists(Path.Combine(Influx_SQLite_FolderPath, "InfluxDB_" + this.StorageInfos.StorageGUID.ToString() + "_DataManagement.db")))
                    {
                        File.Delete(Path.Combine(Influx_SQLite_FolderPath, "InfluxDB_" + this.StorageInfos.StorageGUID.ToString() + "_DataManagement.db"));
                    }
                }
            }
            catch (Exception ex)
            {
                // The error is logged, the assert stops debug builds, and the exception is
                // rethrown so the caller still sees the failure.
                ASP_Logging.LogStorageError("Error Deleting Influx Management DB: " + ex.Message);
                Debug.Assert(false);
                throw;
            }

        }
    }
    /// <summary>
    /// A JSON view of the settings; string members left null are omitted, but UseTokenAuth is a
    /// bool and so is always written.
    /// </summary>
    public class InfluxDBStoreSettingsInfo : TcIoTAlySP_StorageSpecificInfo
    {
        [Newtonsoft.Json.JsonProperty(PropertyName = "Server", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string Server { get; set; }

        [Newtonsoft.Json.JsonProperty(PropertyName = "Organisation", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string Organisation { get; set; }

        [Newtonsoft.Json.JsonProperty(PropertyName = "Bucket", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string Bucket { get; set; }

        [Newtonsoft.Json.JsonProperty(PropertyName = "UseTokenAuth", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public bool UseTokenAuth { get; set; }

        [Newtonsoft.Json.JsonProperty(PropertyName = "Username", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string Username { get; set; }

        public InfluxDBStoreSettingsInfo()
        {
        }
    }

}
