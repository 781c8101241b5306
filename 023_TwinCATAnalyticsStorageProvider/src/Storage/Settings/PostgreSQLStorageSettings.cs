/*
 * Holds the PostgreSQL storage configuration: a connection string, a column mode and a password
 * kept in plain form in memory but exposed encrypted through Password for XML serialization. The
 * constructors either build the connection string from host, database, port and username with a
 * *** password placeholder, or take it from a connection-string object or a V2 storage setting.
 * Read deserializes a file with the base serializer and pushes the result into this instance
 * through Copy. Copy copies the base fields first and then the PostgreSQL-specific ones.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using TwinCAT.Analytics.StorageProvider.ASP_Enum;
using TwinCAT.Analytics.StorageProvider.Crypto;
using TwinCAT.Analytics.StorageProvider.Logger;
using TwinCAT.Analytics.StorageProvider.Settings;

namespace TwinCAT.Analytics.StorageProvider.Storage.Settings
{
    [Serializable]
    public class PostgreSQLStorageSettings : SlaveSettings_WithType
    {
        public const string ColumnMode_Single = "Single";
        public const string ColumnMode_Group = "Grouped";
        #region Properties

        public string ConnectionString { get; set; } = "";
        private string _password;

        public string ColumnMode { get; set; } = ColumnMode_Single;

        #endregion
        #region Constructor
        public PostgreSQLStorageSettings()
            : this("AutoGenPostgreSQLStorage", 1024)
        {
        }
        /// <summary>
        /// The serializer is built for the SlaveSettings root with this type registered as an extra
        /// type, so a file can hold this subclass and Read can cast the result back.
        /// </summary>
        public PostgreSQLStorageSettings(string name, long maxWriteLength = 1024)
            : base(eStoreType.PostgreSQL, name, "", "", new XmlSerializer(typeof(SlaveSettings), new Type[] { typeof(PostgreSQLStorageSettings) }))
        {
            MaxWriteLen = maxWriteLength;
        }
        public PostgreSQLStorageSettings(Guid storageGuid)
            : base(storageGuid, new XmlSerializer(typeof(SlaveSettings), new Type[] { typeof(PostgreSQLStorageSettings) }))
        {
        }

        public PostgreSQLStorageSettings(StorageSetting_V2 storageSettings)
            : base(storageSettings, new XmlSerializer(typeof(SlaveSettings), new Type[] { typeof(PostgreSQLStorageSettings) }))
        {
            ConnectionString = storageSettings.StorageConnString;
        }
        /// <summary>
        /// Host, Database, Port and Username are ignored by XML; they are kept in ConnectionString,
        /// with the password as the *** placeholder the store fills in.
        /// </summary>
        public PostgreSQLStorageSettings(string host, string database, int port, string username, string password)
            : this("PostgreSQL Single Settings Store")
        {
            Host = host;
            Database = database;
            Port = port;
            Username = username;
            // The real password never goes into the connection string; it is stored separately
            // through SetPassword.
            ConnectionString = $"Host={host}; Database={database}; Port={port}; Username='{username}'; Password='***';";
            SetPassword(password);
        }
         public PostgreSQLStorageSettings(IConnectionString connectionString)
            : this("PostgreSQL ConnectionString Store")
        {
            ConnectionString = connectionString.ConnString;
            // Without a SecurityString the password stays unset, so GetPassword returns null.
            if (connectionString.SecurityString != null)
            {
                SetPassword(connectionString.SecurityString);
            }
        }
        #endregion

        /// <summary>
        /// Host, Database, Port and Username are set only by the five-argument constructor and are
        /// not carried over by Copy or Read.
        /// </summary>
        [XmlIgnore]
        public string Host { get;private set; }

        [XmlIgnore]
        public string Database { get;private set; }

        [XmlIgnore]
        public int Port { get;private set; } = 0;

        [XmlIgnore]
        public string Username { get;private set; }

        #region Public Methods

        private TcIoTEncryptionBase encryptionBase = new TcIoTEncryptionBase();
        public string Password
        {
            // current XML Serializer can't deal with internal Vars, they need properties
            get { return encryptionBase.Encrypt(_password); }
            // Decrypting on set means a value written by the getter and read back from XML leaves
            // the plain password in _password.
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

        public override string IdentificationString
        {
            // For example, a connection string "Host=h; …" in Single mode gives
            // "PostgreSQL_Host=h; …_Single".
            get { return "PostgreSQL_" + ConnectionString + "_" + ColumnMode; }
        }

        public static string CreateConnectionString(string host, string database, int port,
                                                string username, string password)
        {
            // Unlike the five-argument constructor, this embeds the actual password rather than
            // the *** placeholder.
            return $"Host={host}; Database={database}; Port={port}; Username='{username}'; Password='{password}';";
        }

        public override bool Read(string path)
        {
            if (File.Exists(path))
            {
                using (var fileStream = new FileStream(path, FileMode.Open))
                {
                    // The deserialized object copies its values into this instance, and its Copy
                    // result becomes the result of Read.
                    return ((PostgreSQLStorageSettings)Serializer.Deserialize(fileStream)).Copy(this);
                }
            }
            else
            {
                return false;
            }
        }

        public bool Copy(PostgreSQLStorageSettings settings)
        {
            try
            {
                if (base.Copy(settings))
                {
                    settings.ConnectionString = this.ConnectionString;
                    // Going through the property encrypts on get and decrypts on set, so the
                    // target ends up with the same plain password.
                    settings.Password = this.Password;
                    settings.ColumnMode = this.ColumnMode;
                    return true;
                }
            }
            catch (Exception e)
            {
                // Exceptions are logged and turned into a false result rather than rethrown.
                ASP_Logging.LogServerError("Could not copy Settings: " + e.Message, "");
            }

            return false;
        }

        public override void _Remove()
        {
        }

        #endregion
    }
}
