/*
 * Holds settings for the MS SQL storage type with a large default write length: a connection
 * string and a password kept as plain text in memory but encrypted when read through Password.
 * Settings come from separate server, database and user values, a ready connection string, or a
 * version-2 settings object, all going through the base class with an XmlSerializer typed to
 * SlaveSettings. Read deserializes a file and copies its values into this instance; Copy transfers
 * the connection string and password after the base fields. _Remove does nothing for this type.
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
    public class MsSQLStorageSettings : SlaveSettings_WithType
    {
        /// <summary>
        /// Plain-text password; only the Password property passes it through encryption.
        /// </summary>
        private string _password;

        private TcIoTEncryptionBase encryptionBase = new TcIoTEncryptionBase();

        /// <summary>
        /// Parameterless constructor for XmlSerializer, with a default name and a write length of
        /// 10240000.
        /// </summary>
        public MsSQLStorageSettings():this("AutoGenMsSQLStorage", 10240000)
        {}

        public string ConnectionString { get; set; } = "";

        /// <summary>
        /// The serializer is typed to SlaveSettings with this class as an extra type, so a file for
        /// the base type can return this subclass.
        /// </summary>
        public MsSQLStorageSettings(string name, long maxWriteLength = 10240000) : base(ASP_Enum.eStoreType.MSSQL, name, "", "", new XmlSerializer(typeof(SlaveSettings), new Type[] { typeof(MsSQLStorageSettings) }))
        {
            MaxWriteLen = maxWriteLength;
        }

        public MsSQLStorageSettings(Guid storageGuid) : base(storageGuid, new XmlSerializer(typeof(SlaveSettings), new Type[] { typeof(MsSQLStorageSettings) }))
        {}

        /// <summary>
        /// Only the connection string is taken from the version-2 settings; MaxWriteLen stays as
        /// the base constructor leaves it.
        /// </summary>
        public MsSQLStorageSettings(StorageSetting_V2 storageSettings) : base(storageSettings, new XmlSerializer(typeof(SlaveSettings), new Type[] { typeof(MsSQLStorageSettings) }))
        {
            ConnectionString = storageSettings.StorageConnString;
        }

        /// <summary>
        /// Server, Database and Username are not serialized themselves; they are folded into
        /// ConnectionString with the password as the *** placeholder the store fills in.
        /// </summary>
        public MsSQLStorageSettings(string server, string database, string username, string password): this("MsSQLBinary Single Parameter Storage")
        {
            Server      = server;
            Database    = database;
            Username    = username;
            ConnectionString = $"Data Source={server}; Initial Catalog={database}; User Id='{username}'; Password='***';";

            SetPassword(password);
        }

        public MsSQLStorageSettings(IConnectionString connectionString):this("MsSQLBinary ConnectionStringStorage")
        {
            this.ConnectionString = connectionString.ConnString;
            // When SecurityString is null the password is left unset.
            if (connectionString.SecurityString != null)
            {
                SetPassword(connectionString.SecurityString);
            }
        }

        /// <summary>
        /// Not serialized and set only by the parameter constructor; after Read or construction
        /// from a connection string they are null.
        /// </summary>
        [XmlIgnore]
        public string Server    { get; private set; }

        [XmlIgnore]
        public string Database  { get; private set; }

        [XmlIgnore]
        public string Username  { get; private set; }

        /// <summary>
        /// Serialized form of the password: the getter encrypts the stored plain text, the setter
        /// decrypts the incoming value.
        /// </summary>
        public string Password
        {
            get { return encryptionBase.Encrypt(_password); }
            set { _password = encryptionBase.Decrypt(value); }
        }


        /// <summary>
        /// Stores plain text directly, unlike assigning Password, which would decrypt the value.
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
        /// Built from the fixed prefix "MsSQLPlain_" and the connection string only; there is no
        /// column mode in this class.
        /// </summary>
        public override string IdentificationString => "MsSQLPlain_" + ConnectionString;

        /// <summary>
        /// Embeds the given password verbatim in single quotes, whereas the parameter constructor
        /// writes "***" and keeps the password apart.
        /// </summary>
        public static string CreateConnectionString(string server, string database,string username, string password)
        {
            return $"Data Source={server}; Initial Catalog={database}; User Id='{username}'; Password='{password}';";
        }

        /// <summary>
        /// Returns false if the file is missing; deserialization exceptions reach the caller.
        /// </summary>
        public override bool Read(string path)
        {
            if (File.Exists(path))
            {
                using (FileStream unit = new FileStream(path, FileMode.Open))
                {
                    // The deserialized object copies into this instance, so this is the object
                    // that gets updated.
                    return ((MsSQLStorageSettings)Serializer.Deserialize(unit)).Copy(this);
                }
            }
            return false;
        }



        /// <summary>
        /// Copies from this instance into the argument; returns false if the base copy fails or an
        /// exception occurs, which is logged first.
        /// </summary>
        public bool Copy(MsSQLStorageSettings settings)
        {
            try
            {
                if (base.Copy(settings))
                {
                    settings.ConnectionString = ConnectionString;
                    // The password passes through Encrypt on this side and Decrypt on the target.
                    settings.Password   = Password;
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
        /// No local cleanup is done when this storage is removed.
        /// </summary>
        public override void _Remove()
        {

        }
    }
}
