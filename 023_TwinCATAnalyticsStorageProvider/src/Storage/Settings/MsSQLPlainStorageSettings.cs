/*
 * Holds settings for the plain MS SQL storage type: a connection string, a column mode of "Single"
 * or "Grouped", and a password kept as plain text in memory and encrypted when read through
 * Password. Settings come from separate server, database and user values, a ready connection
 * string, or a version-2 settings object, and all pass through the base class with an
 * XmlSerializer typed to SlaveSettings. Read deserializes a file and copies the values into this
 * instance through Copy. _Remove does nothing for this type.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using TwinCAT.Analytics.StorageProvider.Settings;
using TwinCAT.Analytics.StorageProvider.Helper.Definitions;
using System.Security.Cryptography;
using TwinCAT.Analytics.StorageProvider.Crypto;
using TwinCAT.Analytics.StorageProvider.Logger;

namespace TwinCAT.Analytics.StorageProvider.Storage.Settings
{
    [Serializable]
    public class MsSQLPlainStorageSettings : SlaveSettings_WithType
    {
        /// <summary>
        /// The two column-mode values; ColumnMode defaults to the single mode and takes part in
        /// IdentificationString.
        /// </summary>
        public const string ColumnMode_Single = "Single";
        public const string ColumnMode_Group = "Grouped";

        /// <summary>
        /// Plain-text password; only the Password property passes it through encryption.
        /// </summary>
        private string _password;

        private TcIoTEncryptionBase encryptionBase = new TcIoTEncryptionBase();

        /// <summary>
        /// Parameterless constructor for XmlSerializer, with a default name and a write length of
        /// 1024.
        /// </summary>
        public MsSQLPlainStorageSettings():this("AutoGenMsSQLPlainStorage", 1024)
        {
        }

        public string ConnectionString { get; set; } = "";

        public string ColumnMode { get; set; } = ColumnMode_Single;

        /// <summary>
        /// The serializer is typed to SlaveSettings with this class as an extra type so the
        /// subclass can round-trip through the base type.
        /// </summary>
        public MsSQLPlainStorageSettings(string name, long maxWriteLength = 1024) : base(ASP_Enum.eStoreType.MSSQL_Plain, name, "", "", new XmlSerializer(typeof(SlaveSettings), new Type[] { typeof(MsSQLPlainStorageSettings) }))
        {
            MaxWriteLen = maxWriteLength;
        }

        public MsSQLPlainStorageSettings(Guid storageGuid) : base(storageGuid, new XmlSerializer(typeof(SlaveSettings), new Type[] { typeof(MsSQLPlainStorageSettings) }))
        { }

        /// <summary>
        /// Takes the connection string from the version-2 settings; MaxWriteLen is left to the base
        /// constructor.
        /// </summary>
        public MsSQLPlainStorageSettings(StorageSetting_V2 storageSettings) : base(storageSettings, new XmlSerializer(typeof(SlaveSettings), new Type[] { typeof(MsSQLPlainStorageSettings) }))
        {
            ConnectionString = storageSettings.StorageConnString;
        }

        /// <summary>
        /// Server, Database and Username are not serialized themselves; they are folded into
        /// ConnectionString with the password as the *** placeholder the store fills in.
        /// </summary>
        public MsSQLPlainStorageSettings(string server, string database, string username, string password): this("MsSQLPlain Single Parameter Storage")
        {
            Server      = server;
            Database    = database;
            Username    = username;
            ConnectionString = $"Data Source={server}; Initial Catalog={database}; User Id='{username}'; Password='***';";

            SetPassword(password);
        }

        public MsSQLPlainStorageSettings(IConnectionString connectionString):this("MsSQLPlain ConnectionString Storage")
        {
            this.ConnectionString = connectionString.ConnString;
            // A null security string leaves the password unset.
            if (connectionString.SecurityString != null)
            {
                SetPassword(connectionString.SecurityString);
            }
        }

        /// <summary>
        /// Not serialized and set only by the parameter constructor, so they stay null after
        /// construction from a connection string or after Read.
        /// </summary>
        [XmlIgnore]
        public string Server { get; private set; }

        [XmlIgnore]
        public string Database { get; private set; }

        [XmlIgnore]
        public string Username { get; private set; }


        /// <summary>
        /// Serialized form of the password: reading encrypts the stored plain text, assigning
        /// decrypts it.
        /// </summary>
        public string Password
        {
            get { return encryptionBase.Encrypt(_password); }
            set { _password = encryptionBase.Decrypt(value); }
        }


        /// <summary>
        /// Takes plain text directly, skipping the Decrypt applied by the Password setter.
        /// </summary>
        public void SetPassword(string password)
        {
            _password = password;
        }


        public string GetPassword()
        {
            return _password;
        }

        /// <summary>
        /// Includes the column mode, so two storages on the same connection string but with
        /// different modes get different identifiers.
        /// </summary>
        public override string IdentificationString => "MsSQLPlain_" + ConnectionString + "_" + ColumnMode;

        /// <summary>
        /// Unlike the parameter constructor, this puts the given password itself into the string,
        /// quoted, instead of the "***" placeholder.
        /// </summary>
        public static string CreateConnectionString(string server, string database,string username, string password)
        {
            return $"Data Source={server}; Initial Catalog={database}; User Id='{username}'; Password='{password}';";
        }



        /// <summary>
        /// Returns false for a missing file; deserialization errors are not caught.
        /// </summary>
        public override bool Read(string path)
        {
            if (File.Exists(path))
            {
                using (FileStream unit = new FileStream(path, FileMode.Open))
                {
                    return ((MsSQLPlainStorageSettings)Serializer.Deserialize(unit)).Copy(this);
                }
            }
            return false;
        }

        

        /// <summary>
        /// Copies this instance's values into the argument; false on base-copy failure or any
        /// logged exception.
        /// </summary>
        public bool Copy(MsSQLPlainStorageSettings settings)
        {
            try
            {
                if (base.Copy(settings))
                {
                    settings.ConnectionString   = ConnectionString;
                    // The password passes through Encrypt here and Decrypt on the target.
                    settings.Password           = Password;
                    settings.ColumnMode         = ColumnMode;
                    return true;
                }
                else
                {
                    return false; ;
                }
            }
            catch (Exception ex)
            {
                ASP_Logging.LogServerError("Could not copy Settings: " + ex.Message);
            }
            return false;
        }

        /// <summary>
        /// No local cleanup is done for this store type.
        /// </summary>
        public override void _Remove()
        {
        }
    }
}
