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

    /// <summary>
    /// Settings for an Apache IoTDB storage; the password is held in plain form in memory and
    /// exposed encrypted for serialization.
    /// </summary>
    [Serializable]
    [StorageType(eStoreType.ApacheIotDB)]
    public class ApacheIoTDBStorageSettings : SlaveSettings_WithType
    {
        /// <summary>
        /// Define a static Folder for storing all needed Data in Iot DB Case
        /// We Use Sqlite in this case for storing all necessary Meta Stuff
        /// </summary>
        public static string IotDB_SQLite_FolderName = "ApacheIoTDBStorages";
        /// <summary>
        /// Computed once at type load from the config folder; the management database files for all
        /// IoTDB storages live here.
        /// </summary>
        public static string IotDB_SQLite_FolderPath = Path.Combine(ASPDefinitions.sConfigFolderPath, IotDB_SQLite_FolderName);


        /// <summary>
        /// Default PoolSize for new instances; the property itself does not enforce this as a
        /// minimum.
        /// </summary>
        public static int MinPoolSize = 2;
        public ApacheIoTDBStorageSettings()
            : this("AutoGenIoTDBStorage")
        { }

        private string _password;
        /// <summary>
        /// Each instance has its own encryption helper used only by the Password property.
        /// </summary>
        private TcIoTEncryptionBase encryptionBase = new TcIoTEncryptionBase(new Encryption());


        // Server
        public string Host { get; set; } = "";
        // Port
        public int Port { get; set; } = 6667;

        /// <summary>
        /// The Pool shows the pissible Amount of Connections to the Server
        /// If we make an publish all Connections will be used
        /// </summary>
        public int PoolSize { get; set; } = ApacheIoTDBStorageSettings.MinPoolSize;

        /// <summary>
        /// Session capacity of the write session pool. Must be greater than 1.
        /// </summary>
        public int WriteSessionsPerPool { get; set; } = 10;

        /// <summary>
        /// Total session bucket count for writes. Must be greater than 1.
        /// </summary>
        public int WritePoolSize { get; set; } = 6;

        /// <summary>
        /// Session capacity of the read session pool. Must be greater than 1.
        /// </summary>
        public int ReadSessionsPerPool { get; set; } = 5;

        /// <summary>
        /// Total session bucket count for reads. Must be greater than 1.
        /// </summary>
        public int ReadPoolSize { get; set; } = 3;

        /// <summary>
        /// This parameter is the User ID for the IoT DB
        /// NOT GUID
        /// </summary>
        public string UserID { get; set; } = "";


        // Constructor init with base Name
        public ApacheIoTDBStorageSettings(string name)
            : base(eStoreType.ApacheIotDB, name, "", "", new XmlSerializer(typeof(SlaveSettings), extraTypes: new Type[] { typeof(ApacheIoTDBStorageSettings) }), 800 * 256, 30000)
        { }

        /// <summary>
        /// Init With Guid
        /// </summary>
        /// <param name="storageGuid"></param>
        public ApacheIoTDBStorageSettings(Guid storageGuid) : base(storageGuid, new XmlSerializer(typeof(SlaveSettings), extraTypes: new Type[] { typeof(ApacheIoTDBStorageSettings) })) { }


        /// <summary>
        /// Create new guid out of old and given one
        /// </summary>
        /// <param name="storageGuid"></param>
        /// <param name="folderPath"></param>
        public ApacheIoTDBStorageSettings(Guid storageGuid, string folderPath)
            : base(storageGuid, folderPath, new XmlSerializer(typeof(SlaveSettings), extraTypes: new Type[] { typeof(ApacheIoTDBStorageSettings) }))
        { }

        /// <summary>
        /// Only MaxWriteLen is taken over from the V2 settings; host, port, user and password stay
        /// at their defaults.
        /// </summary>
        public ApacheIoTDBStorageSettings(StorageSetting_V2 storageSettings)
            : base(storageSettings, new XmlSerializer(typeof(SlaveSettings), extraTypes: new Type[] { typeof(ApacheIoTDBStorageSettings) }))
        {
            // Set Only MaxWriteLength because the Connection String has to be built manually
            MaxWriteLen = storageSettings.MaxWriteLen;
        }



        // Constructor with parameters
        public ApacheIoTDBStorageSettings(string host, int port, string user, string password, int poolSize = 4) : this("IoTDB Single Settings Store")
        {
            this.Host = host;
            this.Port = port;

            PoolSize = poolSize;
            UserID = user;

            // Sets the plain password directly; assigning Password instead would try to decrypt
            // it.
            SetPassword(password);
        }

        public string Password
        {
            // The getter returns ciphertext and the setter expects ciphertext, so XML stores and
            // restores only the encrypted form; use SetPassword and GetPassword for the plain
            // value.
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


        public override string IdentificationString
        {
            // Host, port and user form the identity, e.g. "db1:6667:admin"; the password is not
            // part of it.
            get { return $"{Host}:{Port}:{UserID}"; }
        }

        public override TcIoTAlySP_StorageSpecificInfo GetStorageSpecificInfo()
        {
            return new ApacheIoTDBStoreSettingsInfo()
            {
                Host = this.Host,
                Port = this.Port,
                PoolSize = this.PoolSize,
                UserID = this.UserID
            };
        }

        /// <summary>
        /// Read IoTDB Store Settings
        /// Migrate defaults after the base read when missing in persisted file.
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public override bool Read(string path)
        {
            ApacheIoTDBStorageSettings newSettings = base.Read_return<ApacheIoTDBStorageSettings>(path);

            // A null read or a failed copy stops here, so migration only runs on successfully
            // loaded settings.
            if (newSettings == null || !newSettings.Copy(this))
            {
                return false;
            }

            // Must come after the copy, because the migration checks this instance's GUID and
            // saves this instance's values.
            MigrateSessionPoolFieldsIfMissing(path);

            return true;
        }

        /// <summary>
        /// Ensures the writer/reader session pool fields are present when the stored XML predates them.
        /// If the fields are missing, the settings are immediately written again with the migrated defaults so the config file is always up to date after an upgrade.
        /// </summary>
        private void MigrateSessionPoolFieldsIfMissing(string path)
        {
            try
            {
                // No valid guid → the object is a brand-new instance, not a stored one to migrate.
                if (StorageInfos == null || StorageInfos.StorageGUID == Guid.Empty)
                {
                    return;
                }
                // Without the file there is nothing to compare, so nothing is rewritten.
                if (!File.Exists(path))
                {
                    return;
                }

                string content = File.ReadAllText(path);
                // A plain text search for the four opening tags; only when all four are present is
                // the file left unchanged, otherwise it is saved again with the current values,
                // which are the defaults for fields absent from the file.
                if (content.Contains("<WriteSessionsPerPool") && content.Contains("<WritePoolSize") && content.Contains("<ReadSessionsPerPool") && content.Contains("<ReadPoolSize"))
                {
                    return;
                }

                // Save again with the migrated defaults.
                this.Save(Path.GetDirectoryName(path));
                ASP_Logging.LogStorageInfo($"Migrated IoTDB storage settings '{this.StorageInfos.StorageGUID}' with session-pool bucket defaults.");
            }
            catch (Exception ex)
            {
                // Migration failure is only a warning; Read still returns true with the values
                // already loaded.
                ASP_Logging.LogStorageWarning("Could not migrate IoTDB storage settings (" + path + "): " + ex.Message);
            }
        }

        /// <summary>
        /// Copy the Settings
        /// </summary>
        public bool Copy(ApacheIoTDBStorageSettings settings)
        {
            try
            {
                if (base.Copy(settings))
                {
                    settings.Host = this.Host;
                    settings.Port = this.Port;
                    settings.PoolSize = this.PoolSize;
                    settings.WriteSessionsPerPool = this.WriteSessionsPerPool;
                    settings.WritePoolSize = this.WritePoolSize;
                    settings.ReadSessionsPerPool = this.ReadSessionsPerPool;
                    settings.ReadPoolSize = this.ReadPoolSize;
                    settings.UserID = this.UserID;
                    // Copies through the encrypted property, so the value is encrypted by this
                    // instance and decrypted by the target.
                    settings.Password = this.Password;

                    return true;
                }

            }
            catch (Exception ex)
            {
                ASP_Logging.LogServerError("Could not copy Settings: " + ex.Message);
            }

            // Reached both when the base copy fails and after a logged exception.
            return false;
        }

        public override void _Remove()
        {
            try
            {
                if ((StorageInfos != null) && (StorageInfos.StorageGUID != Guid.Empty))
                {
                    // The management database is named "IoTDB_" + GUID + "_DataManagement.db";
                    // without a non-empty GUID there is no file to match and nothing is deleted.
                    if (File.Exists(Path.Combine(IotDB_SQLite_FolderPath, "IoTDB_" + this.StorageInfos.StorageGUID.ToString() + "_DataManagement.db")))
                    {
                        File.Delete(Path.Combine(IotDB_SQLite_FolderPath, "IoTDB_" + this.StorageInfos.StorageGUID.ToString() + "_DataManagement.db"));
                    }
                }
            }
            catch (Exception ex)
            {
                ASP_Logging.LogStorageError("Error Deleting Apache IoTDB Management DB: " + ex.Message);
                Debug.Assert(false);
                // Unlike Copy, a deletion failure is logged and then rethrown to the caller.
                throw;
            }
        }
    }

    /// <summary>
    /// JSON summary of the IoTDB connection; the password and the session pool sizes are not
    /// included.
    /// </summary>
    public class ApacheIoTDBStoreSettingsInfo : TcIoTAlySP_StorageSpecificInfo
    {
        [Newtonsoft.Json.JsonProperty(PropertyName = "Host", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string Host { get; set; }

        [Newtonsoft.Json.JsonProperty(PropertyName = "Port", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public int Port { get; set; }

        [Newtonsoft.Json.JsonProperty(PropertyName = "PoolSize", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public int PoolSize { get; set; }

        [Newtonsoft.Json.JsonProperty(PropertyName = "UserID", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string UserID { get; set; }

        public ApacheIoTDBStoreSettingsInfo()
        {
        }
    }

}
