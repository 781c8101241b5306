/*
 * Holds the connection settings for an Apache IoTDB storage: host, port, pool size, user and a
 * password that is kept as plain text in memory but exposed encrypted through the serialized
 * Password property. Construction goes through the base settings class, which is given an
 * XmlSerializer typed to SlaveSettings with this class as an extra type. Read deserializes a file
 * and copies the result into the current instance via Copy. _Remove deletes the storage's per-GUID
 * management database file from a shared folder.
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
    public class ApacheIoTDBStorageSettings : SlaveSettings_WithType
    {
        /// <summary>
        /// Folder, under the configuration folder, holding one management database file per IoTDB
        /// storage; _Remove builds its file path from IotDB_SQLite_FolderPath.
        /// </summary>
        public static string IotDB_SQLite_FolderName = "ApacheIoTDBStorages"; // Must Be a Folder
        public static string IotDB_SQLite_FolderPath = Path.Combine(ASPDefinitions.sConfigFolderPath, IotDB_SQLite_FolderName);

        /// <summary>
        /// Plain-text password; only the Password property passes it through encryption.
        /// </summary>
        private string _password;

        private TcIoTEncryptionBase encryptionBase = new TcIoTEncryptionBase();

        /// <summary>
        /// Default for PoolSize when no pool size is given; the host/port constructor uses its own
        /// default of 4 instead.
        /// </summary>
        public static int MinPoolSize = 2;

        /// <summary>
        /// Parameterless constructor so XmlSerializer can create instances; it only supplies a
        /// default name.
        /// </summary>
        public ApacheIoTDBStorageSettings() : this("AutoGenIoTDBStorage")
        {
        }

        public string Host { get; set; } = "";

        public int Port { get; set; } = 6667;

        public int PoolSize { get; set; } = MinPoolSize;

        public string UserID { get; set; } = "";

        /// <summary>
        /// The serializer is typed to the base SlaveSettings with this class as an extra type, so a
        /// file written for the base type can still hold and return this subclass.
        /// </summary>
        public ApacheIoTDBStorageSettings(string name) : base(ASP_Enum.eStoreType.Apache_IoTDB, name, "", "", new XmlSerializer(typeof(SlaveSettings), new Type[] { typeof(ApacheIoTDBStorageSettings) }))
        {
            // Write length for new IoTDB storages; the Guid constructor leaves MaxWriteLen to the
            // base class.
            MaxWriteLen = 204800;
        }


        public ApacheIoTDBStorageSettings(Guid storageGuid) : base(storageGuid, new XmlSerializer(typeof(SlaveSettings), new Type[] { typeof(ApacheIoTDBStorageSettings) }))
        { }



        public ApacheIoTDBStorageSettings(StorageSetting_V2 storageSettings) : base(storageSettings, new XmlSerializer(typeof(SlaveSettings), new Type[] { typeof(ApacheIoTDBStorageSettings) }))
        {
            MaxWriteLen = storageSettings.MaxWriteLen;
        }


        /// <summary>
        /// The pool size defaults to 4 here, not MinPoolSize.
        /// </summary>
        public ApacheIoTDBStorageSettings(string host, int port, string user, string password, int poolSize = 4) : this("IoTDB Single Settings Store")
        {
            Host = host;
            Port = port;
            PoolSize = poolSize;
            UserID = user;

            // SetPassword takes plain text; assigning Password instead would run the value through
            // Decrypt.
            SetPassword(password);
        }

        /// <summary>
        /// Serialized form of the password: reading encrypts the stored plain text, assigning
        /// decrypts, so the XML file carries the encrypted string.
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

        public override string IdentificationString => Host + ":" + Port + ":" + UserID;

        /// <summary>
        /// Returns false when the file is missing; deserialization errors are not caught here and
        /// reach the caller.
        /// </summary>
        public override bool Read(string path)
        {
            if (File.Exists(path))
            {
                using (FileStream unit = new FileStream(path, FileMode.Open))
                {
                    // The freshly deserialized object copies its values into this instance, not
                    // the other way round.
                    return ((ApacheIoTDBStorageSettings)Serializer.Deserialize(unit)).Copy(this);
                }
            }
            return false;
        }



        /// <summary>
        /// Copies from this instance into the argument; returns false when the base copy fails or
        /// any exception occurs, which is logged.
        /// </summary>
        public bool Copy(ApacheIoTDBStorageSettings settings)
        {
            try
            {
                if (base.Copy(settings))
                {
                    settings.Host       = Host;
                    settings.Port       = Port;
                    settings.PoolSize   = PoolSize;
                    settings.UserID     = UserID;
                    // The password moves through Encrypt on this instance and Decrypt on the
                    // target rather than as plain text.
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
                return false;
            }
        }

        public override void _Remove()
        {
            try
            {
                if (StorageInfos != null && StorageInfos.StorageGUID != Guid.Empty)
                {
                    // File name pattern is "IoTDB_<StorageGUID>_DataManagement.db"; nothing is
                    // done when StorageInfos is null or the GUID is empty.
                    if (File.Exists(Path.Combine(IotDB_SQLite_FolderPath, ("IoTDB_" + StorageInfos.StorageGUID.ToString() + "_DataManagement.db"))))
                    {
                        File.Delete(Path.Combine(IotDB_SQLite_FolderPath, ("IoTDB_" + StorageInfos.StorageGUID.ToString() + "_DataManagement.db")));
                    }

                }
            }
            catch (Exception ex)
            {
                ASP_Logging.LogStorageError("Error Deleting Apache IoTDB Management DB: " + ex.Message);
                // The error is logged and then rethrown, so callers still see the failure.
                throw;
            }
        }

    }
}
