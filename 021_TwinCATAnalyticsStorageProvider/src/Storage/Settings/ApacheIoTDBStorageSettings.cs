/*
 * Holds the connection and pooling settings for one Apache IoTDB storage, which the base settings
 * class loads from and saves to a settings file. Read loads a separate instance from the path and
 * copies it onto this object. It then rewrites the file when any of the four session-pool fields
 * is missing, so older files gain the defaults. The password stays plain in memory and is exposed
 * through Password only in encrypted form, so serialization and Copy move ciphertext.
 * GetStorageSpecificInfo returns a summary without the password, and _Remove deletes the storage's
 * management database file.
 */
namespace TwinCAT.Analytics.StorageProvider.Storage.Settings;

using Newtonsoft.Json;
using System.IO;
using System.Xml.Serialization;
using TwinCAT.Analytics.StorageProvider.Crypto;
using TwinCAT.Analytics.StorageProvider.Helper.Definitions;
using TwinCAT.Analytics.StorageProvider.Helper.Properties;
using TwinCAT.Analytics.StorageProvider.Logger;
using TwinCAT.Analytics.StorageProvider.Settings;
using TwinCAT.IoT;
using TwinCAT.IoT.Definition;

/// <summary>
/// Summary returned by GetStorageSpecificInfo; it carries host, port, pool size and user but not
/// the password or the read and write pool settings, and null strings are left out of the JSON.
/// </summary>
public class ApacheIoTDBStoreSettingsInfo : TcIoTAlySP_StorageSpecificInfo
{
    [JsonProperty(PropertyName = "Host", NullValueHandling = NullValueHandling.Ignore)]
    public string? Host { get; set; }

    [JsonProperty(PropertyName = "Port", NullValueHandling = NullValueHandling.Ignore)]
    public int Port { get; set; }

    [JsonProperty(PropertyName = "PoolSize", NullValueHandling = NullValueHandling.Ignore)]
    public int PoolSize { get; set; }

    [JsonProperty(PropertyName = "UserID", NullValueHandling = NullValueHandling.Ignore)]
    public string? UserID { get; set; }
}

[Serializable]
[StorageType(ASP_Enum.eStoreType.Apache_IoTDB)]
public class ApacheIoTDBStorageSettings : SlaveSettings_WithType
{
    /// <summary>
    /// Plaintext password; only SetPassword, GetPassword and the two Password accessors touch it.
    /// </summary>
    private string? _password;
    private TcIoTEncryptionBase encryptionBase = new TcIoTEncryptionBase(new Encryption());

    public static string IotDB_SQLite_FolderName = "ApacheIoTDBStorages";
    /// <summary>
    /// Shared folder holding each storage's IoTDB_{guid}_DataManagement.db file, which _Remove
    /// deletes.
    /// </summary>
    public static string IotDB_SQLite_FolderPath = Path.Combine(ASPDefinitions.sConfigFolderPath, IotDB_SQLite_FolderName);

    public ApacheIoTDBStorageSettings() : this("AutoGenIoTDBStorage") { }

    public static int MinPoolSize = 2;

    public string Host { get; set; } = "";
    public int Port { get; set; } = 6667;
    public int PoolSize { get; set; } = MinPoolSize;
    /// <summary>
    /// These four defaults are what MigrateSessionPoolFieldsIfMissing saves into an older file that
    /// lacks the matching elements.
    /// </summary>
    public int WriteSessionsPerPool { get; set; } = 10;
    public int WritePoolSize { get; set; } = 6;
    public int ReadSessionsPerPool { get; set; } = 5;
    public int ReadPoolSize { get; set; } = 3;
    public string UserID { get; set; } = "";

    public ApacheIoTDBStorageSettings(string name) : base(ASP_Enum.eStoreType.Apache_IoTDB, name, "", "", new(typeof(SlaveSettings), new Type[] { typeof(ApacheIoTDBStorageSettings) }), 0 + 4096 * 50, 30 * 1000)
    {
    }

    public ApacheIoTDBStorageSettings(Guid storageGuid) : base(storageGuid, new(typeof(SlaveSettings), new Type[] { typeof(ApacheIoTDBStorageSettings) })) { }

    public ApacheIoTDBStorageSettings(Guid storageGuid, string folderPath) : base(storageGuid, folderPath, new(typeof(SlaveSettings), new Type[] { typeof(ApacheIoTDBStorageSettings) })) { }

    public ApacheIoTDBStorageSettings(StorageSetting_V2 storageSettings) : base(storageSettings, new(typeof(SlaveSettings), new Type[] { typeof(ApacheIoTDBStorageSettings) }))
    {
        this.MaxWriteLen = storageSettings.MaxWriteLen;
    }

    /// <summary>
    /// Chains through the named constructor, so the base setup runs first; poolSize is stored as
    /// given and never compared with MinPoolSize.
    /// </summary>
    public ApacheIoTDBStorageSettings(string host, int port, string user, string password, int poolSize = 4) : this("IoTDB Single Settings Store")
    {
        this.Host = host;
        this.Port = port;
        this.PoolSize = poolSize;
        this.UserID = user;
        this.SetPassword(password);
    }

    /// <summary>
    /// Serialized form of the password: reading encrypts _password and assigning decrypts the
    /// value, so the file holds ciphertext while the object keeps plaintext.
    /// </summary>
    public string Password
    {
        get
        {
            return encryptionBase.Encrypt(_password);
        }

        set
        {
            _password = encryptionBase.Decrypt(value);
        }
    }

    public void SetPassword(string password)
    {
        _password = password;
    }

    public string? GetPassword()
    {
        return _password;
    }

    public override string IdentificationString
    {
        get
        {
            return $"{Host}:{Port}:{UserID}";
        }
    }

    public override TcIoTAlySP_StorageSpecificInfo GetStorageSpecificInfo()
    {
        return new ApacheIoTDBStoreSettingsInfo() { Host = this.Host, Port = this.Port, PoolSize = this.PoolSize, UserID = this.UserID };
    }

    public override bool Read(string path)
    {
        // The loaded instance's Copy writes its values into this object; a null result or a failed
        // copy makes Read return false and skips migration.
        var settings = this.Read_return<ApacheIoTDBStorageSettings>(path);
        if (settings is null || !settings.Copy(this))
        {
            return false;
        }

        this.MigrateSessionPoolFieldsIfMissing(path);
        return true;
    }

    private void MigrateSessionPoolFieldsIfMissing(string path)
    {
        try
        {
            if (this.StorageInfos is null || this.StorageInfos.StorageGUID == Guid.Empty || !File.Exists(path))
            {
                return;
            }

            string xml = File.ReadAllText(path);
            // The raw XML text is checked because, after deserialization, a missing element and an
            // element holding the default value look the same.
            if (xml.Contains("<WriteSessionsPerPool", StringComparison.Ordinal)
                && xml.Contains("<WritePoolSize", StringComparison.Ordinal)
                && xml.Contains("<ReadSessionsPerPool", StringComparison.Ordinal)
                && xml.Contains("<ReadPoolSize", StringComparison.Ordinal))
            {
                return;
            }

            // Save writes the current values, which for any missing element are the property
            // initializer defaults.
            this.Save();
            ASP_Logging.LogStorageInfo($"Migrated IoTDB storage settings '{this.StorageInfos.StorageGUID}' with session-pool bucket defaults.");
        }
        catch (Exception ex)
        {
            // Migration failures are only logged, so Read still returns true.
            ASP_Logging.LogStorageWarning("Could not migrate IoTDB storage settings (" + path + "): " + ex.Message);
        }
    }

    /// <summary>
    /// Copies this object's values into settings, but only after base.Copy succeeds; any exception
    /// is logged and turned into false.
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
                // Reading Password encrypts and assigning it decrypts, so settings ends up with
                // the same plaintext in its _password.
                settings.Password = this.Password;
                return true;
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
            if (this.StorageInfos is not null && this.StorageInfos.StorageGUID != Guid.Empty)
            {
                // The file name comes from the storage GUID, so each storage has its own
                // management database in the shared folder.
                if (File.Exists(Path.Combine(IotDB_SQLite_FolderPath, "IoTDB_" + this.StorageInfos.StorageGUID.ToString() + "_DataManagement.db")))
                {
                    File.Delete(Path.Combine(IotDB_SQLite_FolderPath, "IoTDB_" + this.StorageInfos.StorageGUID.ToString() + "_DataManagement.db"));
                }

            }
        }
        catch (Exception ex)
        {
            ASP_Logging.LogStorageError($"Error Deleting Apache IoTDB Management DB: {ex.Message}");
            // Rethrown after logging so the caller sees that removal failed.
            throw;
        }
    }
}
