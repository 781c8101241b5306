using System;
using System.IO;
using System.Xml.Serialization;
using Newtonsoft.Json;
using TwinCAT.Analytics.StorageProvider.ASP_Enum;
using TwinCAT.Analytics.StorageProvider.Crypto;
using TwinCAT.Analytics.StorageProvider.Helper.Definitions;
using TwinCAT.Analytics.StorageProvider.Helper.Properties;
using TwinCAT.Analytics.StorageProvider.Logger;
using TwinCAT.Analytics.StorageProvider.Settings;
using TwinCAT.IoT;
using TwinCAT.IoT.Definition;

namespace TwinCAT.Analytics.StorageProvider.Storage.Settings
{
    /// <summary>
    /// Defines the <see cref="InfluxDBStorageSettings" />.
    /// </summary>
    [Serializable()]
    [StorageType(eStoreType.InfluxDB_Plain)]
    public class InfluxDBStorageSettings : SlaveSettings_WithType
    {
        /// <summary>
        /// Gets or sets the name of the folder containing newly created influx storages
        /// </summary>
        public static string Influx_SQLite_FolderName = "InfluxDBStorages";
        /// <summary>
        /// Gets or sets the absolute path to folder containing all influx storages 
        /// </summary>
        public static string Influx_SQLite_FolderPath = Path.Combine(ASPDefinitions.sConfigFolderPath, Influx_SQLite_FolderName);

        /// <summary>
        /// Gets or sets a value indicating whether bucket should be created if it doesn't exist on connect
        /// </summary>
        public bool CreateBucket { get; set; }

        #region XML Ignore Properties
        /// <summary>
        /// Gets the Server adress to connect to
        /// </summary>
        [XmlIgnore]
        public string Server { get; }

        /// <summary>
        /// Gets or the port of the server to connect to
        /// </summary>
        [XmlIgnore]
        public int Port { get; }

        /// <summary>
        /// Gets the organisation of the account logging in
        /// </summary>
        [XmlIgnore]
        public string Organisation { get; }

        /// <summary>
        /// Gets the bucket in influx to write into, can be created by createBucket flag
        /// </summary>
        [XmlIgnore]
        public string Bucket { get; }

        /// <summary>
        /// Gets if influxDB is setup to use token authentication or userAuthentication
        /// </summary>
        [XmlIgnore]
        public bool UseTokenAuth { get; }

        /// <summary>
        /// Gets the username used to connect
        /// </summary>
        [XmlIgnore]
        public string Username { get; }
        #endregion

        /// <summary>
        /// Gets or sets the Influx connection string
        /// </summary>
        public string ConnectionString { get; set; } = "";

        /// <summary>
        /// Each settings instance makes its own encryption helper; the password is held only in
        /// decrypted form in _password.
        /// </summary>
        TcIoTEncryptionBase encryptionBase = new TcIoTEncryptionBase(new Encryption());
        private string _password;
        /// <summary>
        /// Gets or sets the encoded password as encoded by mcIot EncyptionHelper
        /// </summary>
        public string Password
        {
            // Reading Password always yields the encrypted form, so serializers and Copy only ever
            // see ciphertext, never the plain value.
            get => encryptionBase.Encrypt(_password);
            // Assigning Password expects ciphertext and decrypts it; to store a plain password use
            // SetPassword instead.
            set => _password = encryptionBase.Decrypt(value);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="InfluxDBStorageSettings"/> class.
        /// </summary>
        public InfluxDBStorageSettings()
            : this("AutoGenInfluxStorage")
        { }

        /// <summary>
        /// Initializes a new instance of the <see cref="InfluxDBStorageSettings"/> class.
        /// </summary>
        /// <param name="name">Name of storage</param>
        /// <param name="maxWriteLength">Defaults to 200KiB max write size, stock influxDB has max http request size of 1MB</param>
        public InfluxDBStorageSettings(string name, long maxWriteLength = 204800)
            : base(eStoreType.InfluxDB_Plain, name, "", "", new XmlSerializer(typeof(SlaveSettings), new Type[] { typeof(InfluxDBStorageSettings)}), maxWriteLength, 30000)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="InfluxDBStorageSettings"/> class.
        /// </summary>
        /// <param name="storageGuid">Storage GUID</param>
        public InfluxDBStorageSettings(Guid storageGuid)
            : base(storageGuid, new XmlSerializer(typeof(SlaveSettings), new Type[] { typeof(InfluxDBStorageSettings) }))
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="InfluxDBStorageSettings"/> class.
        /// </summary>
        /// <param name="storageGuid">Storage GUID</param>
        /// <param name="folderPath">Folder path</param>
        public InfluxDBStorageSettings(Guid storageGuid, string folderPath)
            : base(storageGuid, folderPath, new XmlSerializer(typeof(SlaveSettings), new Type[] { typeof(InfluxDBStorageSettings) }))
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="InfluxDBStorageSettings"/> class.
        /// </summary>
        /// <param name="storageSettings">Setting</param>
        public InfluxDBStorageSettings(StorageSetting_V2 storageSettings)
            : base(storageSettings, new XmlSerializer(typeof(SlaveSettings), new Type[] { typeof(InfluxDBStorageSettings) }))
        {
            // MaxWriteLen is copied over explicitly after the base constructor has run.
            this.MaxWriteLen = storageSettings.MaxWriteLen;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="InfluxDBStorageSettings"/> class.
        /// Used by XML Deserializer
        /// </summary>
        /// <param name="server">Server address</param>
        /// <param name="port">Port to use</param>
        /// <param name="organisation">Organization for the account</param>
        /// <param name="bucket">target bucket</param>
        /// <param name="useTokenAuth">token or user authentication</param>
        /// <param name="securityString">Token or Password depending on property useTokenAuth</param>
        /// <param name="username">Username to use if not token auth</param>
        public InfluxDBStorageSettings(string server, int port, string organisation, string bucket, bool useTokenAuth, string securityString, string username = "")
            : this("InfluxDB Single Parameter Storage")
        {
            Server = server;
            Port = port;
            Organisation = organisation;
            Bucket = bucket;
            UseTokenAuth = useTokenAuth;
            Username = username;
            // The security string goes through SetPassword, so it is kept as plain text and is not
            // decrypted.
            SetPassword(securityString);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="InfluxDBStorageSettings"/> class.
        /// </summary>
        /// <param name="connectionString">Connection string from TcAnalytics IoT Server</param>
        public InfluxDBStorageSettings(IConnectionString connectionString)
            : this("InfluxDB ConnectionString Storage")
        {
            // Only the connection string text is kept; the Server, Port, Organisation, Bucket and
            // Username properties stay unset here.
            ConnectionString = connectionString.ConnString;
            if (connectionString.SecurityString != null)
            {
                // A null security string leaves any earlier password in place.
                SetPassword(connectionString.SecurityString);
            }
        }

        /// <summary>
        /// Gets safes the password  in memory, doesn't encode the password 
        /// </summary>
        /// <param name="password"></param>
        public void SetPassword(string password)
        {
            // The value is stored as given; encryption happens only when the Password getter is
            // read.
            _password = password;
        }

        /// <summary>
        /// Gets the plaintext password from database
        /// </summary>
        /// <returns>Password string</returns>
        public string GetPassword()
        {
            return _password;
        }

        /// <summary>
        /// Creates an Influx connection string from building blocks
        /// </summary>
        /// <param name="server">Server to connect to</param>
        /// <param name="port">port on server</param>
        /// <param name="organisation">Organization for the account</param>
        /// <param name="bucket">target bucket</param>
        /// <param name="useTokenAuth">token or user authentication</param>
        /// <param name="username">Username to use if not token auth</param>
        /// <returns>connection string</returns>
        public static string CreateConnectionString(string server, int port, string organisation, string bucket, bool useTokenAuth = false, string username = "")
        {
            // The result always holds a masked secret ("***"), so it cannot be used to
            // authenticate until the real secret is put in.
            string connectinoStringResult = string.Empty;
            string http = "http://";
            if (server.StartsWith("http"))
            {
                // A server that already starts with "http" (which also covers "https") keeps its
                // own scheme, so none is added.
                http = "";
            }
            //ConnStringFormat
            //http://localhost:8086?org=myorg&bucket=mybucket&username=fred&password=123456
            //http://localhost:8086?org=myorg&bucket=mybucket&token=mytoken
            if (useTokenAuth)
            {
                connectinoStringResult = $"{http}{server}:{port}?org={organisation}&bucket={bucket}&token=***&";
            }
            else
            {
                connectinoStringResult = $"{http}{server}:{port}?org={organisation}&bucket={bucket}&username={username}&password=***&";
            }
            return connectinoStringResult;
        }


        /// <summary>
        /// Gets parameter of Storage Instance Database in String format
        /// </summary>
        public override string IdentificationString
        {
            get
            //InfluxDB ConnectionString = "http://localhost:8086?org=org&bucket=bucket&token=token"
            {
                //split data otu of connString
                char[] delimiters = new char[]
                {
                    '?', '&'
                };

                // The parsing depends on the order server, org, bucket, auth; reordering the query
                // parameters breaks the fixed indices and slice offsets below.
                string[] data = ConnectionString.Split(delimiters, StringSplitOptions.RemoveEmptyEntries);
                //data[0] = http://localhost:8086, data[1] org=org, data[2] bucket=bucket, data[3] token=token
                if (data.Length >= 4)
                {
                    // The slices cut off the key prefixes "org=" (4 characters) and "bucket=" (7
                    // characters) without checking them. A shorter or different segment gives a
                    // wrong value or throws.
                    string identificationString = $"Server: {data[0]}, Organisation: {data[1][4..]}, Bucket: {data[2][7..]}";
                    if (data[3].StartsWith("token"))
                    {
                        identificationString += ", Token Authentication";
                    }
                    else
                    {
                        // This cuts off "username=" (9 characters); anything other than a token
                        // segment is assumed to be a username.
                        identificationString += ", User: " + data[3][9..];
                    }
                    return identificationString;
                }
                // With fewer than four segments, including an empty connection string, the result
                // is the literal "Empty".
                return "Empty";
            }
        }

        /// <summary>
        /// Read Settings from File
        /// </summary>
        /// <param name="path">Path to File</param>
        /// <returns>Sucess</returns>
        public override bool Read(string path)
        {
            // This reads into a temporary instance and copies it into this one; the return value
            // reflects the result of that copy.
            return this.Read_return<InfluxDBStorageSettings>(path)?.Copy(this) ?? false;
        }

        /// <inheritdoc/>
        public override TcIoTAlySP_StorageSpecificInfo GetStorageSpecificInfo()
        {
            InfluxDBStoreSettingsInfo result = new InfluxDBStoreSettingsInfo()
            {
                UseTokenAuth = this.UseTokenAuth,
            };

            char[] delimiters = { '?', '&' };
            // A null connection string is treated as empty, so the parts below are only set when
            // there are at least four segments.
            string[] parts = (ConnectionString ?? string.Empty).Split(delimiters, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length >= 4)
            {
                result.Server = parts[0];
                result.UseTokenAuth = this.UseTokenAuth || parts[3].StartsWith("token=", StringComparison.OrdinalIgnoreCase);
                // Unlike IdentificationString, each prefix is checked here, so a missing or
                // reordered key leaves that property null and is left out of the JSON.
                if (parts[1].StartsWith("org=", StringComparison.OrdinalIgnoreCase))
                {
                    result.Organisation = parts[1][4..];
                }
                if (parts[2].StartsWith("bucket=", StringComparison.OrdinalIgnoreCase))
                {
                    result.Bucket = parts[2][7..];
                }
                // When token authentication is used, the username is never exposed.
                if (!result.UseTokenAuth && parts[3].StartsWith("username=", StringComparison.OrdinalIgnoreCase))
                {
                    result.Username = parts[3][9..];
                }
            }

            return result;
        }

        /// <summary>
        /// Copy all relevant informations into other instance
        /// </summary>
        /// <param name="settings">Target instance for copy</param>
        /// <returns>Success</returns>
        public bool Copy(InfluxDBStorageSettings settings)
        {
            try
            {
                // The Influx-specific fields are copied only after the base copy succeeds. An
                // exception is logged and reported as false.
                if (base.Copy(settings))
                {
                    settings.ConnectionString = this.ConnectionString;
                    settings.CreateBucket = this.CreateBucket;
                    // This moves the password through its encrypted form: encrypt here, decrypt in
                    // the target's setter.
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

        /// <summary>
        /// Buildin Remove, deletes local influx management database
        /// </summary>
        public override void _Remove()
        {
            try
            {
                if (StorageInfos != null)
                {
                    // An empty GUID would point at a shared file name, so deletion is skipped.
                    if (StorageInfos.StorageGUID != Guid.Empty)
                    {
                        if (File.Exists(Path.Combine(InfluxDBStorageSettings.Influx_SQLite_FolderPath, "InfluxDB_" + StorageInfos.StorageGUID.ToString() + "_DataManagement.db")))
                        {
                            File.Delete(Path.Combine(InfluxDBStorageSettings.Influx_SQLite_FolderPath, "InfluxDB_" + StorageInfos.StorageGUID.ToString() + "_DataManagement.db"));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ASP_Logging.LogStorageError("Error Deleting Influx Management DB: " + ex.Message);
                // The error is logged and then rethrown, so callers still see the failure.
                throw;
            }
        }
    }

    /// <summary>
    /// Provides InfluxDB Storage Settings
    /// </summary>
    public class InfluxDBStoreSettingsInfo : TcIoTAlySP_StorageSpecificInfo
    {
        /// <summary>
        /// Gets or sets the server url without protocol/port
        /// </summary>
        [JsonProperty(PropertyName = "Server", NullValueHandling = NullValueHandling.Ignore)]
        public string Server { get; set; }

        /// <summary>
        /// Gets or sets the organisation
        /// </summary>
        [JsonProperty(PropertyName = "Organisation", NullValueHandling = NullValueHandling.Ignore)]
        public string Organisation { get; set; }

        /// <summary>
        /// Gets or sets the bucket
        /// </summary>
        [JsonProperty(PropertyName = "Bucket", NullValueHandling = NullValueHandling.Ignore)]
        public string Bucket { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether token authentication is used instead of username and password
        /// </summary>
        [JsonProperty(PropertyName = "UseTokenAuth", NullValueHandling = NullValueHandling.Ignore)]
        public bool UseTokenAuth { get; set; }

        /// <summary>
        /// Gets or sets the username used for username/password based authentication
        /// </summary>
        [JsonProperty(PropertyName = "Username", NullValueHandling = NullValueHandling.Ignore)]
        public string Username { get; set; }
    }
}
