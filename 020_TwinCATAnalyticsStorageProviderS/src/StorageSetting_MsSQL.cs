/*
 * Holds the settings for one MSSQL storage: a connection string plus a password kept apart from
 * it, persisted through an XmlSerializer rooted at SlaveSettings. Constructors either build the
 * connection string from server, database and user with a *** placeholder, or take it whole from
 * an IConnectionString or a StorageSetting_V2 record; the password enters through SetPassword.
 * Read loads a saved instance and Copy pushes its connection string and password into the live
 * object. GetStorageSpecificInfo parses the connection string again to report server, database and
 * user, but not the password.
 */
using Newtonsoft.Json;
using System;
using System.Data.SqlTypes;
using System.Security.Cryptography;
using System.Xml.Serialization;
using TwinCAT.Analytics.StorageProvider.ASP_Enum;
using TwinCAT.Analytics.StorageProvider.Crypto;
using TwinCAT.Analytics.StorageProvider.Helper.Properties;
using TwinCAT.Analytics.StorageProvider.Logger;
using TwinCAT.Analytics.StorageProvider.Settings;
using TwinCAT.IoT;
using TwinCAT.IoT.Definition;
using TwinCAT.IoT.Definition.Interop.SubscriptionManager.Components;

namespace TwinCAT.Analytics.StorageProvider.Storage.Settings
{
    /// <summary>
    /// SQL storage settings
    /// </summary>
    [Serializable]
    [StorageType(eStoreType.storageMsSQL)]
    public class MsSQLStorageSettings : SlaveSettings_WithType
    {
        /// <summary>
        /// MSSQL connection string
        /// </summary>
        public string ConnectionString { get; set; } = "";

        /// <summary>
        /// The parameterless constructor gives the object a fixed generated name so the serializer
        /// can create instances.
        /// </summary>
        public MsSQLStorageSettings() : this("AutoGenMsSQLStorage")
        {

        }

        /// <summary>
        /// Each instance has its own encryption helper, used only by the Password property.
        /// </summary>
        private TcIoTEncryptionBase encryptionBase = new TcIoTEncryptionBase(new Encryption());

        /// <summary>
        /// Listing this class as an extra type lets a serializer rooted at the base SlaveSettings
        /// type write and read this derived type. The default write length is 10240000.
        /// </summary>
        public MsSQLStorageSettings(string name, long maxWriteLength = 10240000) : base(eStoreType.storageMsSQL, name, "", "", new XmlSerializer(typeof(SlaveSettings), extraTypes: new Type[] { typeof(MsSQLStorageSettings) }), maxWriteLength) { }

        public MsSQLStorageSettings(Guid storageGuid) : base(storageGuid, new XmlSerializer(typeof(SlaveSettings), extraTypes: new Type[] { typeof(MsSQLStorageSettings) })) { }

        public MsSQLStorageSettings(Guid storageGuid, string folderPath) : base(storageGuid, folderPath, new XmlSerializer(typeof(SlaveSettings), extraTypes: new Type[] { typeof(MsSQLStorageSettings) })) { }

        /// <summary>
        /// Only the connection string is taken from the V2 record; the password stays null until
        /// SetPassword or the Password setter runs.
        /// </summary>
        public MsSQLStorageSettings(StorageSetting_V2 storageSettings) : base(storageSettings, new XmlSerializer(typeof(SlaveSettings), extraTypes: new Type[] { typeof(MsSQLStorageSettings) }))
        {
            this.ConnectionString = storageSettings.StorageConnString;
        }

        /// <summary>
        /// Server Info
        /// </summary>
        [XmlIgnore]
        public string Server { get; private set; }

        /// <summary>
        /// Database Info
        /// </summary>
        [XmlIgnore]
        public string Database { get; private set; }

        /// <summary>
        /// Username Info
        /// </summary>
        [XmlIgnore]
        public string Username { get; private set; }

        /// <summary>
        /// Holds the password as passed to SetPassword. The public Password is not XmlIgnore, so
        /// the serializer writes Encrypt(_password), and reading the XML back stores Decrypt of
        /// that text here.
        /// </summary>
        private string _password;
        /// <summary>
        /// Password
        /// </summary>
        public string Password { get => encryptionBase.Encrypt(this._password); set => this._password = encryptionBase.Decrypt(value); }

        /// <summary>
        /// Server, Database and Username are marked XmlIgnore; they are folded into ConnectionString
        /// with the password as the *** placeholder the store fills in.
        /// </summary>
        public MsSQLStorageSettings(string server, string database, string username, string password) : this("MsSQLBinary Single Parameter Storage")
        {
            // Server, Database and Username are set by this constructor alone; Read and Copy never
            // restore them, which is why GetStorageSpecificInfo takes them from the connection
            // string instead.
            this.Server = server;
            this.Database = database;
            this.Username = username;
            this.ConnectionString = $"Data Source={server}; Initial Catalog={database}; User Id='{username}'; Password='***';";
            // The real password goes into the separate field, never into ConnectionString.
            this.SetPassword(password);
        }

        public MsSQLStorageSettings(IConnectionString connectionString) : this("MsSQLBinary ConnectionStringStorage")
        {
            this.ConnectionString = connectionString.ConnString;
            // A null SecurityString leaves the password as it was, null for a new object.
            if (!(connectionString.SecurityString is null))
            {
                this.SetPassword(connectionString.SecurityString);
            }
        }

        public void SetPassword(string password)
        {
            this._password = password;
        }

        public string GetPassword()
        {
            return this._password;
        }

        /// <summary>
        /// Built from the whole connection string, for example "MsSQLPlain_Data Source=srv; Initial
        /// Catalog=db; User Id='sa'; Password='***';" for a store created from parts.
        /// </summary>
        public override string IdentificationString => $"MsSQLPlain_{ConnectionString}";

        /// <summary>
        /// Uses the same key layout as the four-argument constructor but puts the password inline:
        /// ("srv", "db", "sa", "pw") gives "Data Source=srv; Initial Catalog=db; User Id='sa';
        /// Password='pw';".
        /// </summary>
        public static string CreateConnectionString(string server, string database, string username, string password)
        {
            return $"Data Source={server}; Initial Catalog={database}; User Id='{username}'; Password='{password}';";
        }

        public override TcIoTAlySP_StorageSpecificInfo GetStorageSpecificInfo()
        {
            // Keys are looked up by exact name; a missing key yields null, and the info class's
            // NullValueHandling.Ignore then leaves that field out of the JSON.
            var connInfo = SlaveSettings.ParseKeyValueConnectionString(this.ConnectionString);

            return new MsSQLStoreSettingsInfo()
            {
                Server = connInfo.TryGetValue("Data Source", out string server) ? server : null,
                Database = connInfo.TryGetValue("Initial Catalog", out string database) ? database : null,
                Username = connInfo.TryGetValue("User Id", out string username) ? username : null
            };
        }

        public override bool Read(string path)
        {
            // Read_return loads a stored instance from path, and its values are copied into this
            // object; if it returns null, Read returns false.
            return this.Read_return<MsSQLStorageSettings>(path)?.Copy(this) ?? false;
        }

        /// <summary>
        /// Copies from this instance into the argument; Read calls it on the loaded object with the
        /// live object as target.
        /// </summary>
        public bool Copy(MsSQLStorageSettings settings)
        {
            try
            {
                // Base fields go first; if the base copy fails, the connection string and password
                // are not touched and the method returns false.
                if (base.Copy(settings))
                {
                    settings.ConnectionString = this.ConnectionString;
                    // Going through the property applies Encrypt here and Decrypt in the target's
                    // setter, so the target's _password receives Decrypt(Encrypt(this._password)).
                    settings.Password = this.Password;
                    return true;
                }
            }
            catch (Exception e)
            {
                // Any exception from the base copy or the property accessors is logged with its
                // message and becomes a false result.
                ASP_Logging.LogServerError("Could not copy Settings: " + e.Message);
            }
            return false;
        }

        /// <summary>
        /// Empty override, so removing this storage runs no step specific to this type.
        /// </summary>
        public override void _Remove()
        {

        }
    }

    /// <summary>
    /// MSSQL Storage Settings info object
    /// </summary>
    public class MsSQLStoreSettingsInfo : TcIoTAlySP_StorageSpecificInfo
    {
        /// <summary>
        /// Server
        /// </summary>
        [JsonProperty(PropertyName = "Server", NullValueHandling = NullValueHandling.Ignore)]
        public string Server { get; set; }

        /// <summary>
        /// Database
        /// </summary>
        [JsonProperty(PropertyName = "Database", NullValueHandling = NullValueHandling.Ignore)]
        public string Database { get; set; }

        /// <summary>
        /// Username
        /// </summary>
        [JsonProperty(PropertyName = "Username", NullValueHandling = NullValueHandling.Ignore)]
        public string Username { get; set; }

    }
}
