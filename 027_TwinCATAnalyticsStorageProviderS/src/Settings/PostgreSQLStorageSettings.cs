using Newtonsoft.Json;
using Npgsql;
using System;
using System.Linq;
using System.Runtime.Serialization.Formatters;
using System.Xml.Serialization;
using TwinCAT.Analytics.StorageProvider.ASP_Enum;
using TwinCAT.Analytics.StorageProvider.Crypto;
using TwinCAT.Analytics.StorageProvider.Helper;
using TwinCAT.Analytics.StorageProvider.Helper.Properties;
using TwinCAT.Analytics.StorageProvider.Logger;
using TwinCAT.Analytics.StorageProvider.Settings;
using TwinCAT.IoT;
using TwinCAT.IoT.Definition;
using TwinCAT.IoT.Definition.Commands;
using TwinCAT.IoT.Definition.StreamService;

namespace TwinCAT.Analytics.StorageProvider.Storage.Settings
{
    /// <summary>
    /// Represents the settings for the slave storage.
    /// </summary>
    [Serializable]
    [StorageType(eStoreType.PostgreSQL)]
    public class PostgreSQLStorageSettings : SlaveSettings_WithType
    {
        /// <summary>
        /// String constant for the 'Single'-ColumnMode.
        /// </summary>
        public const string ColumnMode_Single = "Single";
        /// <summary>
        /// String constant for the 'Grouped'-ColumnMode.
        /// </summary>
        public const string ColumnMode_Group  = "Grouped";


        /// <summary>
        /// Initializes a new instance of the <see cref="PostgreSQLStorageSettings"/> class.
        /// </summary>
        public PostgreSQLStorageSettings() : this("AutoGenPostgreSQLStorage", 1024)
        {

        }
        /// <summary>
        /// Gets or sets the connection string.
        /// </summary>
        public string ConnectionString { get; set; } = "";

        /// <summary>
        /// Gets or sets the column mode.
        /// </summary>
        public string ColumnMode { get; set; } = ColumnMode_Single;

        /// <summary>
        /// The TcIoT encryption.
        /// </summary>
        TcIoTEncryptionBase encryptionBase = new TcIoTEncryptionBase(new Encryption());

        /// <summary>
        /// Initializes a new instance of the <see cref="PostgreSQLStorageSettings"/> class with the specified name and maximum write length.
        /// </summary>
        /// <param name="name">The name of the storage.</param>
        /// <param name="maxWriteLength">The maximum write length.</param>
        public PostgreSQLStorageSettings(string name, long maxWriteLength = 1024) :
            base(eStoreType.PostgreSQL, name, "", "", new XmlSerializer(typeof(SlaveSettings), new Type[] { typeof(PostgreSQLStorageSettings) }), maxWriteLength, 30000)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="PostgreSQLStorageSettings"/> class with the specified storage GUID.
        /// </summary>
        /// <param name="storageGuid">The storage GUID.</param>
        public PostgreSQLStorageSettings(Guid storageGuid) : base(storageGuid, new XmlSerializer(typeof(SlaveSettings), new Type[] { typeof(PostgreSQLStorageSettings) }))
        {

        }

        /// <summary>
        /// Initializes a new instance of the <see cref="PostgreSQLStorageSettings"/> class with the specified storage GUID and folder path.
        /// </summary>
        /// <param name="storageGuid">The storage GUID.</param>
        /// <param name="folderPath">The folder path.</param>
        public PostgreSQLStorageSettings(Guid storageGuid, string folderPath) : base(storageGuid, folderPath, new XmlSerializer(typeof(SlaveSettings), new Type[] { typeof(PostgreSQLStorageSettings) }))
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="PostgreSQLStorageSettings"/> class with the specified storage settings.
        /// </summary>
        /// <param name="storageSettings">The storage settings.</param>
        public PostgreSQLStorageSettings(StorageSetting_V2 storageSettings) : base(storageSettings, new XmlSerializer(typeof(SlaveSettings), new Type[] { typeof(PostgreSQLStorageSettings) }))
        {
            // Only the connection string is taken over; the password of the source settings is not
            // set here, so the password stays unset until SetPassword or Password is assigned.
            this.ConnectionString = storageSettings.StorageConnString;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="PostgreSQLStorageSettings"/> class with the specified host, database, port, username, and password.
        /// </summary>
        /// <param name="host"></param>
        /// <param name="database"></param>
        /// <param name="port"></param>
        /// <param name="username"></param>
        /// <param name="password"></param>
        public PostgreSQLStorageSettings(string host, string database, int port, string username, string password) : this("PostgreSQL Single Settings Store", 1024)
        {
            // These four values are marked XmlIgnore, so they are not written when the settings are
            // saved; ConnectionString is built from them so that they are kept. The password is a
            // *** placeholder there, filled in by the store from the separately kept password.
            this.ConnectionString = $"Host={host}; Database={database}; Port={port}; Username='{username}'; Password='***';";
            this.Host = host;
            this.Database = database;
            this.Port = port;
            this.Username = username;
            // SetPassword stores the plain text; the Password property is what encrypts on read
            // and decrypts on write.
            this.SetPassword(password);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="PostgreSQLStorageSettings"/> class with the specified connection string.
        /// </summary>
        /// <param name="connectionString"></param>
        public PostgreSQLStorageSettings(IConnectionString connectionString) : this("PostgreSQL ConnectionString Store",1024)
        {
                        // The connection string is copied as given; a password inside it is not
                        // removed or encrypted.
                        this.ConnectionString = connectionString.ConnString;
            // A null SecurityString leaves the stored password unchanged instead of overwriting it
            // with null.
            if (connectionString.SecurityString != null)
                this.SetPassword(connectionString.SecurityString);
        }


        [XmlIgnore]
        public string Host { get; private set; }

        [XmlIgnore]
        public string Database { get; private set; }

        [XmlIgnore]
        public int Port { get; private set; }

        [XmlIgnore]
        public string Username { get; private set; }


        /// <summary>
        /// Stored password (Encrypted)
        /// </summary>
        public string Password
        {
            // The XML serializer reads this getter when saving and calls the setter when loading,
            // so the saved file only holds the encrypted form and memory only holds plain text.
            get { return encryptionBase.Encrypt(this._password); }
            set { this._password = encryptionBase.Decrypt(value); }
        }

        /// <summary>
        /// Sets the password.
        /// </summary>
        public void SetPassword(string password)
        {
            // Takes plain text; it is not decrypted, unlike assigning to Password.
            this._password = password;
        }

        /// <summary>
        /// Gets the password.
        /// </summary>
        public string GetPassword()
        {
            return this._password;
        }
        private string _password;

        /// <summary>
        /// Gets the identification string for the PostgreSQL storage.
        /// </summary>
        public override string IdentificationString
        {
            // Built from the connection string and column mode, so two settings that differ only
            // in password produce the same identification.
            get { return $"PostgreSQL_" + ConnectionString + "_" + ColumnMode; }
        }


        /// <summary>
        /// Creates a PostgreSQL connection string from the given parameters.
        /// </summary>
        public static string CreateConnectionString(string host, string database, int port, string username, string password)
        {
            // The username and password are wrapped in single quotes, but any quote or semicolon
            // inside them is not escaped, so such values change how the string is parsed.
            return $"Host={host}; Database={database}; Port={port}; Username='{username}'; Password='{password}';";
        }

        public override TcIoTAlySP_StorageSpecificInfo GetStorageSpecificInfo()
        {
            // The info is parsed from ConnectionString rather than the Host, Database, Port and
            // Username properties, so settings created from separate parts report nulls and port 0
            // while ConnectionString is empty.
            var parameters = ParseKeyValueConnectionString(this.ConnectionString);


            // Key lookups use the exact spelling "Host", "Database", "Port" and "Username", so any
            // other casing or alias in the string gives a missing value.
            string host     = parameters.TryGetValue("Host", out var h)      ? h : null;
            string database = parameters.TryGetValue("Database", out var d)  ? d : null;
            // A missing or non-numeric port becomes 0, which is then still serialized because
            // NullValueHandling has no effect on an int.
            int port        = parameters.TryGetValue("Port", out var pStr) && int.TryParse(pStr, out var p) ? p : 0;
            string username = parameters.TryGetValue("Username", out var u)  ? u : null;

            return new PostgreSQLStoreSettingsInfo()
            {
                Host = host,
                Database = database,
                Port = port,
                Username = username,
                ColumnMode = this.ColumnMode
            };
        }

        public override bool Read(string path)
        {
            // Copy writes from the loaded instance into this one, so the freshly read values end
            // up in the current object.
            return this.Read_return<PostgreSQLStorageSettings>(path)?.Copy(this) ?? false;
        }

        /// <summary>
        /// Copies the settings from another PostgreSQLStorageSettings instance.
        /// </summary>
        public bool Copy(PostgreSQLStorageSettings settings)
        {
            try
            {
                if (base.Copy(settings))
                {
                    // Copy direction is from this instance into the argument, not the other way
                    // round.
                    settings.ConnectionString = this.ConnectionString;
                    // Going through the Password property encrypts and then decrypts, so the plain
                    // password arrives in the target by a round trip through the encryption.
                    settings.Password = this.Password;
                    settings.ColumnMode = this.ColumnMode;

                    return true;
                }
            }
            catch (Exception ex)
            {
                // Any failure, including one thrown by the base copy or the encryption, is logged
                // and reported as false.
                ASP_Logging.LogServerError("Could not copy Settings: " + ex.Message);
            }
            return false;
        }

        public override void _Remove()
        {

        }
    }
    /// <summary>
    /// Data shape sent to clients describing the storage; the password is deliberately not part of
    /// it.
    /// </summary>
    public class PostgreSQLStoreSettingsInfo : TcIoTAlySP_StorageSpecificInfo
    {
        [JsonProperty(PropertyName = "Host", NullValueHandling = NullValueHandling.Ignore)]
        public string Host { get; set; }

        [JsonProperty(PropertyName = "Database", NullValueHandling = NullValueHandling.Ignore)]
        public string Database { get; set; }

        /// <summary>
        /// Port is a value type, so it is always written, with 0 meaning unknown.
        /// </summary>
        [JsonProperty(PropertyName = "Port", NullValueHandling = NullValueHandling.Ignore)]
        public int Port { get; set; }

        [JsonProperty(PropertyName = "Username", NullValueHandling = NullValueHandling.Ignore)]
        public string Username { get; set; }

        [JsonProperty(PropertyName = "ColumnMode", NullValueHandling = NullValueHandling.Ignore)]
        public string ColumnMode { get; set; }
    }
}
