/*
 * Holds the settings for one plain MSSQL storage: a connection string, a column mode and a
 * password kept outside the string. Objects are serialized through an XmlSerializer rooted at
 * SlaveSettings that also knows this derived type. A store is built either from server, database
 * and user, with *** in place of the password, or from a whole connection string taken from an
 * IConnectionString or a V2 record. Read loads a saved copy and Copy moves its connection string,
 * password and column mode into the live object. GetStorageSpecificInfo reports the parsed server,
 * database and user together with the column mode.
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
    [StorageType(eStoreType.storageMsSQLPlain)]
    public class MsSQLPlainStorageSettings : SlaveSettings_WithType
    {
        /// <summary>
        /// MSSQL connection string
        /// </summary>
        public string ConnectionString { get; set; } = "";
        /// <summary>
        /// "Single" or "Grouped" column mode
        /// </summary>
        public string ColumnMode { get; set; } = ColumnMode_Single;


        /// <summary>
        /// Column mode "Single"
        /// </summary>
        public const string ColumnMode_Single = "Single";
        /// <summary>
        /// Column mode "Grouped"
        /// </summary>
        public const string ColumnMode_Group = "Grouped";

        /// <summary>
        /// Chains to the named constructor with a fixed generated name, giving the serializer a
        /// parameterless way to create the object.
        /// </summary>
        public MsSQLPlainStorageSettings() : this("AutoGenMsSQLPlainStorage")
        {

        }

        /// <summary>
        /// Per-instance encryption helper, used only inside the Password accessors.
        /// </summary>
        private TcIoTEncryptionBase encryptionBase = new TcIoTEncryptionBase(new Encryption());

        /// <summary>
        /// The base receives the store type, the name, two empty strings, and a serializer that
        /// handles this subclass through the SlaveSettings root. The default maximum write length
        /// here is 1024.
        /// </summary>
        public MsSQLPlainStorageSettings(string name, long maxWriteLength = 1024) : base(eStoreType.storageMsSQLPlain, name, "", "", new XmlSerializer(typeof(SlaveSettings), extraTypes: new Type[] { typeof(MsSQLPlainStorageSettings) }), maxWriteLength) { }

        public MsSQLPlainStorageSettings(Guid storageGuid) : base(storageGuid, new XmlSerializer(typeof(SlaveSettings), extraTypes: new Type[] { typeof(MsSQLPlainStorageSettings) })) { }

        public MsSQLPlainStorageSettings(Guid storageGuid, string folderPath) : base(storageGuid, folderPath, new XmlSerializer(typeof(SlaveSettings), extraTypes: new Type[] { typeof(MsSQLPlainStorageSettings) })) { }

        /// <summary>
        /// Only StorageConnString is taken from the V2 record; ColumnMode keeps its "Single"
        /// default and the password stays null.
        /// </summary>
        public MsSQLPlainStorageSettings(StorageSetting_V2 storageSettings) : base(storageSettings, new XmlSerializer(typeof(SlaveSettings), extraTypes: new Type[] { typeof(MsSQLPlainStorageSettings) }))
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
        /// Holds the password in the form SetPassword stored it. Because Password is serialized,
        /// the XML holds Encrypt(_password), and deserializing passes that text back through
        /// Decrypt into this field.
        /// </summary>
        private string _password;
        /// <summary>
        /// Password
        /// </summary>
        public string Password { get => encryptionBase.Encrypt(this._password); set => this._password = encryptionBase.Decrypt(value); }

        /// <summary>
        /// These values are XmlIgnore; they are folded into ConnectionString with the password as
        /// the *** placeholder the store fills in.
        /// </summary>
        public MsSQLPlainStorageSettings(string server, string database, string username, string password) : this("MsSQLPlain Single Parameter Storage")
        {
            // These three properties are filled only here; after Read or Copy they stay null, and
            // GetStorageSpecificInfo parses ConnectionString to recover the same data.
            this.Server = server;
            this.Database = database;
            this.Username = username;
            this.ConnectionString = $"Data Source={server}; Initial Catalog={database}; User Id='{username}'; Password='***';";
            // The actual password goes only into the private field, so the connection string still
            // shows ***.
            this.SetPassword(password);
        }

        public MsSQLPlainStorageSettings(IConnectionString connectionString) : this("MsSQLPlain ConnectionString Storage")
        {
            this.ConnectionString = connectionString.ConnString;
            // When SecurityString is null the password is not changed, so a new object keeps null.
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
        /// Adds the column mode so two stores with the same connection string but different modes
        /// get different strings, for example "MsSQLPlain_Data Source=srv; ..._Grouped".
        /// </summary>
        public override string IdentificationString => $"MsSQLPlain_{ConnectionString}_{ColumnMode}";

        /// <summary>
        /// Builds the same layout as the four-argument constructor with the password written in:
        /// ("srv", "db", "sa", "pw") gives "Data Source=srv; Initial Catalog=db; User Id='sa';
        /// Password='pw';".
        /// </summary>
        public static string CreateConnectionString(string server, string database, string username, string password)
        {
            return $"Data Source={server}; Initial Catalog={database}; User Id='{username}'; Password='{password}';";
        }

        public override TcIoTAlySP_StorageSpecificInfo GetStorageSpecificInfo()
        {
            // Each field comes from an exact key name; a missing key gives null, which the
            // JsonProperty settings omit. ColumnMode is taken as set and is not checked against
            // the two constants.
            var connInfo = SlaveSettings.ParseKeyValueConnectionString(this.ConnectionString);

            return new MsSQLPlainStoreSettingsInfo()
            {
                Server = connInfo.TryGetValue("Data Source", out string server) ? server : null,
                Database = connInfo.TryGetValue("Initial Catalog", out string database) ? database : null,
                Username = connInfo.TryGetValue("User Id", out string username) ? username : null,
                ColumnMode = this.ColumnMode
            };
        }

        public override bool Read(string path)
        {
            // If Read_return yields a loaded instance, its values are copied into this object; a
            // null result makes Read return false instead of throwing.
            return this.Read_return<MsSQLPlainStorageSettings>(path)?.Copy(this) ?? false;
        }

        /// <summary>
        /// Copies from this object into the argument; Read passes the live object as the target.
        /// </summary>
        public bool Copy(MsSQLPlainStorageSettings settings)
        {
            try
            {
                // The base copy has to succeed first; otherwise no field below is assigned and
                // false is returned.
                if (base.Copy(settings))
                {
                    settings.ConnectionString = this.ConnectionString;
                    // The target's setter decrypts what this getter encrypted, so the target's
                    // _password becomes Decrypt(Encrypt(this._password)).
                    settings.Password = this.Password;
                    // Column mode is copied as is, so a loaded "Grouped" setting replaces the
                    // "Single" default of the live object.
                    settings.ColumnMode = this.ColumnMode;
                    return true;
                }
            }
            catch (Exception e)
            {
                // An exception anywhere in the copy is logged with its message and ends in a false
                // result.
                ASP_Logging.LogServerError("Could not copy Settings: " + e.Message);
            }
            return false;
        }

        /// <summary>
        /// Empty override: removing this storage runs nothing specific to this type.
        /// </summary>
        public override void _Remove()
        {

        }
    }

    /// <summary>
    /// MSSQL Storage Settings info object
    /// </summary>
    public class MsSQLPlainStoreSettingsInfo : TcIoTAlySP_StorageSpecificInfo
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

        /// <summary>
        /// Column mode
        /// </summary>
        [JsonProperty(PropertyName = "ColumnMode", NullValueHandling = NullValueHandling.Ignore)]
        public string ColumnMode { get; set; }

    }
}
