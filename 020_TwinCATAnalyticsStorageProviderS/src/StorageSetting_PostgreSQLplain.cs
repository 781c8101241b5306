/*
 * Holds the settings for one PostgreSQL storage: a connection string, a column mode and a password
 * kept outside that string. An XmlSerializer rooted at SlaveSettings, told about this subclass,
 * persists the settings. One constructor assembles Host, Database, Port and Username keys with a
 * *** password, while others take a ready connection string from an IConnectionString or a V2
 * record. Read loads a saved copy and Copy pushes its connection string, password and column mode
 * into the live object. GetStorageSpecificInfo parses the connection string again, turning Port
 * into a number with 0 as fallback.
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
    /// Settings type registered for eStoreType.storagePostgreSQL; the password lives in a private
    /// field, and only its encrypted form appears in the serialized Password property.
    /// </summary>
    [Serializable]
    [StorageType(eStoreType.storagePostgreSQL)]
    public class PostgreSQLStorageSettings : SlaveSettings_WithType
    {
        /// <summary>
        /// PostgreSQL connection string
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
        /// Gives the object a fixed generated name, so the serializer has a parameterless
        /// constructor to call.
        /// </summary>
        public PostgreSQLStorageSettings() : this("AutoGenPostgreSQLStorage")
        {

        }

        /// <summary>
        /// Each object gets its own encryption helper, used by the Password getter and setter.
        /// </summary>
        private TcIoTEncryptionBase encryptionBase = new TcIoTEncryptionBase(new Encryption());

        /// <summary>
        /// The serializer is rooted at SlaveSettings with this subclass as an extra type, so it can
        /// read and write this derived type. The default maximum write length is 1024.
        /// </summary>
        public PostgreSQLStorageSettings(string name, long maxWriteLength = 1024) : base(eStoreType.storagePostgreSQL, name, "", "", new XmlSerializer(typeof(SlaveSettings), extraTypes: new Type[] { typeof(PostgreSQLStorageSettings) }), maxWriteLength) { }

        public PostgreSQLStorageSettings(Guid storageGuid) : base(storageGuid, new XmlSerializer(typeof(SlaveSettings), extraTypes: new Type[] { typeof(PostgreSQLStorageSettings) })) { }

        public PostgreSQLStorageSettings(Guid storageGuid, string folderPath) : base(storageGuid, folderPath, new XmlSerializer(typeof(SlaveSettings), extraTypes: new Type[] { typeof(PostgreSQLStorageSettings) })) { }

        /// <summary>
        /// Only the connection string comes from the V2 record; ColumnMode stays "Single" and the
        /// password stays null.
        /// </summary>
        public PostgreSQLStorageSettings(StorageSetting_V2 storageSettings) : base(storageSettings, new XmlSerializer(typeof(SlaveSettings), extraTypes: new Type[] { typeof(PostgreSQLStorageSettings) }))
        {
            this.ConnectionString = storageSettings.StorageConnString;
        }

        /// <summary>
        /// HOST Info
        /// </summary>
        [XmlIgnore]
        public string Host { get; private set; }

        /// <summary>
        /// Database Info
        /// </summary>
        [XmlIgnore]
        public string Database { get; private set; }

        /// <summary>
        /// Port Info
        /// </summary>
        [XmlIgnore]
        public int Port { get; private set; }

        /// <summary>
        /// Username Info
        /// </summary>
        [XmlIgnore]
        public string Username { get; private set; }

        /// <summary>
        /// Password as stored by SetPassword. The serialized Password property yields
        /// Encrypt(_password), and its setter stores Decrypt(value) here, so the XML carries the
        /// transformed text.
        /// </summary>
        private string _password;
        /// <summary>
        /// Password
        /// </summary>
        public string Password { get => encryptionBase.Encrypt(this._password); set => this._password = encryptionBase.Decrypt(value); }

        /// <summary>
        /// Host, Database, Port and Username are XmlIgnore; they are kept in ConnectionString,
        /// with the password as the *** placeholder the store fills in.
        /// </summary>
        public PostgreSQLStorageSettings(string host, string database, int port, string username, string password) : this("PostgreSQL Single Settings Store")
        {
            // Host, Database, Port and Username are set only by this constructor; Read and Copy
            // leave them at null or 0, and GetStorageSpecificInfo takes them from ConnectionString
            // instead.
            this.Host = host;
            this.Database = database;
            this.Port = port;
            this.Username = username;
            // For ("pg", "db", 5432, "u", "x") this yields "Host=pg; Database=db; Port=5432;
            // Username='u'; Password='***';".
            this.ConnectionString = $"Host={host}; Database={database}; Port={port}; Username='{username}'; Password='***';";
            // The given password is kept only in the private field, never in the string above.
            this.SetPassword(password);
        }

        public PostgreSQLStorageSettings(IConnectionString connectionString) : this("PostgreSQL ConnectionString Store")
        {
            this.ConnectionString = connectionString.ConnString;
            // A null SecurityString leaves the password untouched, so a new object keeps null.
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
        /// Includes the column mode, so the same connection string with "Single" and with "Grouped"
        /// gives two distinct strings, for example "PostgreSQL_Host=pg; ..._Single".
        /// </summary>
        public override string IdentificationString => $"PostgreSQL_{ConnectionString}_{ColumnMode}";

        /// <summary>
        /// Same key layout as the five-argument constructor but with the password inline: ("pg",
        /// "db", 5432, "u", "pw") ends in "Username='u'; Password='pw';".
        /// </summary>
        public static string CreateConnectionString(string host, string database, int port, string username, string password)
        {
            return $"Host={host}; Database={database}; Port={port}; Username='{username}'; Password='{password}';";
        }

        public override TcIoTAlySP_StorageSpecificInfo GetStorageSpecificInfo()
        {
            // Keys must match "Host", "Database", "Port" and "Username" exactly; a missing text
            // key gives null, which the JSON attributes omit.
            var connInfo = SlaveSettings.ParseKeyValueConnectionString(this.ConnectionString);

            // Port is 0 unless the key exists and parses as an int: "Port=5432" gives 5432, while
            // "Port=abc" or no Port key gives 0. Because Port is an int it is never null, so it is
            // always written to the JSON.
            return new PostgreSQLStoreSettingsInfo()
            {
                Host = connInfo.TryGetValue("Host", out string host) ? host : null,
                Database = connInfo.TryGetValue("Database", out string database) ? database : null,
                Port = connInfo.TryGetValue("Port", out string port) && int.TryParse(port, out var portnumber) ? portnumber : 0,
                Username = connInfo.TryGetValue("Username", out string username) ? username : null,
                ColumnMode = this.ColumnMode

            };
        }

        public override bool Read(string path)
        {
            // Read_return loads a stored instance from path and Copy moves its values into this
            // object; if nothing is loaded, the null result becomes false.
            return this.Read_return<PostgreSQLStorageSettings>(path)?.Copy(this) ?? false;
        }

        /// <summary>
        /// Copies from this object into the argument, which Read supplies as the live object.
        /// </summary>
        public bool Copy(PostgreSQLStorageSettings settings)
        {
            try
            {
                // If the base copy fails, the store-specific fields are not assigned and the
                // method falls through to return false.
                if (base.Copy(settings))
                {
                    settings.ConnectionString = this.ConnectionString;
                    // Encrypt runs in this getter and Decrypt in the target's setter, so the
                    // target's _password becomes Decrypt(Encrypt(this._password)).
                    settings.Password = this.Password;
                    // Any string is copied; nothing here checks it against "Single" or "Grouped".
                    settings.ColumnMode = this.ColumnMode;

                    return true;
                }
            }
            catch (Exception e)
            {
                // An exception during the copy is logged with its message, and the method then
                // returns false.
                ASP_Logging.LogServerError("Could not copy Settings: " + e.Message);
            }
            return false;
        }

        /// <summary>
        /// Empty override, so removal runs no step specific to this type.
        /// </summary>
        public override void _Remove()
        {

        }
    }

    /// <summary>
    /// PostgreSQL Storage Settings info object
    /// </summary>
    public class PostgreSQLStoreSettingsInfo : TcIoTAlySP_StorageSpecificInfo
    {
        /// <summary>
        /// Host
        /// </summary>
        [JsonProperty(PropertyName = "Host", NullValueHandling = NullValueHandling.Ignore)]
        public string Host { get; set; }

        /// <summary>
        /// Database
        /// </summary>
        [JsonProperty(PropertyName = "Database", NullValueHandling = NullValueHandling.Ignore)]
        public string Database { get; set; }

        /// <summary>
        /// Port
        /// </summary>
        [JsonProperty(PropertyName = "Port", NullValueHandling = NullValueHandling.Ignore)]
        public int Port { get; set; }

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
