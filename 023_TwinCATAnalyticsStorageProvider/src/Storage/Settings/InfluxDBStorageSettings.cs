/*
 * Holds InfluxDB storage settings built either from separate parameters (server, port,
 * organisation, bucket, token or user authentication) or from a ready connection string. Only
 * ConnectionString, CreateBucket, Password and the base fields take part in XML serialization; the
 * parameter properties are XmlIgnore and set only in the parameter constructor. The password stays
 * plain text in memory and is encrypted when read through Password. IdentificationString parses
 * ConnectionString into a readable summary, and CreateConnectionString produces strings in the
 * format that parser expects. Read deserializes into a temporary object and copies it into this
 * one; _Remove deletes the storage's per-GUID management database file.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using TwinCAT.Analytics.StorageProvider.Helper.Definitions;
using TwinCAT.Analytics.StorageProvider.Settings;
using TwinCAT.Analytics.StorageProvider.Crypto;
using TwinCAT.Analytics.StorageProvider.Logger;

namespace TwinCAT.Analytics.StorageProvider.Storage.Settings
{
    [Serializable]
    public class InfluxDBStorageSettings : SlaveSettings_WithType
    {
        /// <summary>
        /// Folder under the configuration folder for per-storage management database files used by
        /// _Remove.
        /// </summary>
        public static string Influx_SQLite_FolderName = "InfluxDBStorages"; // Must Be a Folder
        public static string Influx_SQLite_FolderPath = Path.Combine(ASPDefinitions.sConfigFolderPath, Influx_SQLite_FolderName);

        /// <summary>
        /// Plain-text password; only the Password property passes it through encryption.
        /// </summary>
        private string _password;

        private TcIoTEncryptionBase encryptionBase = new TcIoTEncryptionBase();

        /// <summary>
        /// Parameterless constructor so XmlSerializer can create instances; it only supplies a
        /// default name.
        /// </summary>
        public InfluxDBStorageSettings():this("AutoGenInfluxStorage")
        {
            
        }

        public string ConnectionString { get; set; } = "";

        /// <summary>
        /// The serializer is typed to SlaveSettings with this class as an extra type so the
        /// subclass can round-trip through the base type.
        /// </summary>
        public InfluxDBStorageSettings(string name, long maxWriteLength = 204800) : base(ASP_Enum.eStoreType.InfluxDB, name, "", "", new XmlSerializer(typeof(SlaveSettings), new Type[] { typeof(InfluxDBStorageSettings) }))
        {
            MaxWriteLen = maxWriteLength;
        }


        public InfluxDBStorageSettings(Guid storageGuid) : base(storageGuid, new XmlSerializer(typeof(SlaveSettings), new Type[] { typeof(InfluxDBStorageSettings) }))
        { }


        public InfluxDBStorageSettings(StorageSetting_V2 storageSettings) : base(storageSettings, new XmlSerializer(typeof(SlaveSettings), new Type[] { typeof(InfluxDBStorageSettings) }))
        {
            MaxWriteLen = storageSettings.MaxWriteLen;
        }


        /// <summary>
        /// securityString is a token when useTokenAuth is true, otherwise the user's password;
        /// either way it is stored through SetPassword.
        /// </summary>
        public InfluxDBStorageSettings(string server, int port, string organisation, string bucket, bool useTokenAuth, string securityString, string username = "") : 
            this("InfluxDB Single Parameter Storage")
        {
            Server = server;
            Port = port;
            Organisation = organisation;
            Bucket = bucket;
            UseTokenAuth = useTokenAuth;
            Username = username;

            SetPassword(securityString);
        }

        public InfluxDBStorageSettings(IConnectionString connectionString) : this("InfluxDB ConnectionString Storage")
        {
            this.ConnectionString = connectionString.ConnString;
            // A null security string leaves the password unset rather than overwriting it.
            if (connectionString.SecurityString != null)
            {
                SetPassword(connectionString.SecurityString);
            }
        }


        /// <summary>
        /// Serialized along with ConnectionString and Password in Copy.
        /// </summary>
        public bool CreateBucket {  get; set; }


        /// <summary>
        /// Not serialized, so after Read these parameter properties keep whatever the instance had
        /// before; the persisted state is ConnectionString.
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
        public bool UseTokenAuth { get; private set; }  // Use Token or Username Password...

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


        public void SetPassword(string password)
        {
            _password = password;
        }


        public string GetPassword()
        {
            return _password;
        }


        /// <summary>
        /// The secret is always written as the placeholder "***"; the real value is held separately
        /// through SetPassword.
        /// </summary>
        public static string CreateConnectionString(string server, int port, string organisation, string bucket, bool useTokenAuth = false, string username = "")
        {
            string connection = String.Empty;
            string http = "http://";

            if (server.StartsWith("http"))
            {
                http = "";
            }

            if (useTokenAuth)
            {
                connection = $"{http}{server}:{port}?org={organisation}&bucket={bucket}&token=***&";
            }
            else
            {
                connection = $"{http}{server}:{port}?org={organisation}&bucket={bucket}&username={username}&password=***&";
            }

            return connection;
        }

        /// <summary>
        /// Expects the CreateConnectionString layout: address, then org, bucket, and token or
        /// username, in that order.
        /// </summary>
        public override string IdentificationString 
        {
            get 
            {
                char[] delimiterChars = { '?', '&' };
                string[] splits = ConnectionString.Split(delimiterChars, StringSplitOptions.RemoveEmptyEntries);

                if (splits.Length >= 4)
                {
                    string ret = $"Server: {splits[0]}, Organisation: {splits[1].Substring(4)}, Bucket: {splits[2].Substring(7)}";
                    if (splits[3].StartsWith("token"))
                        ret = ret + ", Token Authentication";
                    else
                        ret = ret + ", User: " + splits[3].Substring(9);

                    return ret;
                }
                
                // Any connection string with fewer than four parts, including the empty default,
                // reports "Empty".
                return "Empty";
            }
        }

        /// <summary>
        /// Returns false when the file is missing; deserialization errors reach the caller.
        /// </summary>
        public override bool Read(string path)
        {
            if (File.Exists(path))
            {
                using (FileStream unit = new FileStream(path, FileMode.Open))
                {
                    return ((InfluxDBStorageSettings)Serializer.Deserialize(unit)).Copy(this);
                }
            }
            return false;
        }



        /// <summary>
        /// Copies from this instance into the argument; failures of the base copy or any exception
        /// return false, exceptions being logged first.
        /// </summary>
        public bool Copy(InfluxDBStorageSettings settings)
        {
            try
            {
                if (base.Copy(settings))
                {
                    settings.ConnectionString   = ConnectionString;
                    settings.CreateBucket       = CreateBucket;
                    // The password moves through Encrypt here and Decrypt on the target.
                    settings.Password           = Password;
                    
                    return true;
                }
                else
                {
                    return false;;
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
                if (StorageInfos != null && StorageInfos.StorageGUID != Guid.Empty)
                {
                    if (File.Exists(Path.Combine(Influx_SQLite_FolderPath, ("InfluxDB_" + StorageInfos.StorageGUID.ToString() + "_DataManagement.db"))))
                    {
                        // File name pattern is "InfluxDB_<StorageGUID>_DataManagement.db"; skipped
                        // when StorageInfos is null or the GUID is empty.
                        File.Delete(Path.Combine(Influx_SQLite_FolderPath, ("InfluxDB_" + StorageInfos.StorageGUID.ToString() + "_DataManagement.db")));
                    }

                }
            }
            catch (Exception ex)
            {
                ASP_Logging.LogStorageError("Error Deleting Influx Management DB: " + ex.Message);
                // Logged and rethrown so the caller still sees the failure.
                throw;
            }
        }
    }
}
