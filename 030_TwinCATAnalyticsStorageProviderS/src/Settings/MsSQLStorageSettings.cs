/*
 * Holds the settings for the binary SQL Server storage type: a connection string and a password
 * kept apart from it. The password stays in plain form in memory, while the serialized Password
 * property carries it encrypted and decrypts it on set. Read loads a stored instance and copies it
 * into this one. GetStorageSpecificInfo reports the server, database and user parsed from the
 * connection string.
 */
using System;
using System.Xml.Serialization;
using Newtonsoft.Json;
using TwinCAT.Analytics.StorageProvider.ASP_Enum;
using TwinCAT.Analytics.StorageProvider.Crypto;
using TwinCAT.Analytics.StorageProvider.Helper.Properties;
using TwinCAT.Analytics.StorageProvider.Logger;
using TwinCAT.Analytics.StorageProvider.Settings;
using TwinCAT.IoT.Definition;

namespace TwinCAT.Analytics.StorageProvider.Storage.Settings;

/// <summary>
/// Microsoft SQL database storage settings
/// </summary>
[Serializable]
[StorageType(eStoreType.MsSQL)]
public class MsSQLStorageSettings : SlaveSettings_WithType
{
    #region Fields

    /// <summary>
    /// Encrypts on Password get and decrypts on set.
    /// </summary>
    TcIoTEncryptionBase encryptionBase = new(new TwinCAT.IoT.Encryption());

    string _password;

    #endregion Fields

    #region Constructors

    public MsSQLStorageSettings()
        : this("AutoGenMsSQLStorage") {}

    /// <summary>
    /// The default maximum write length is 1024 * 10000 = 10240000, and 30000 is passed as the last
    /// base argument.
    /// </summary>
    public MsSQLStorageSettings(string name, long maxWriteLength = 1024L * 10000)
        : base(eStoreType.MsSQL, name, "", "", new(typeof(SlaveSettings), [typeof(MsSQLStorageSettings)]), maxWriteLength, 1000L * 30) {}

    public MsSQLStorageSettings(Guid storageGuid)
        : base(storageGuid, new(typeof(SlaveSettings), [typeof(MsSQLStorageSettings)])) {}

    public MsSQLStorageSettings(Guid storageGuid, string folderPath)
        : base(storageGuid, folderPath, new(typeof(SlaveSettings), [typeof(MsSQLStorageSettings)])) {}

    public MsSQLStorageSettings(StorageSetting_V2 storageSettings)
        : base(storageSettings, new(typeof(SlaveSettings), [typeof(MsSQLStorageSettings)])) { ConnectionString = storageSettings.StorageConnString; }

    /// <summary>
    /// Masks the password as *** in the stored connection string and keeps the real one through
    /// SetPassword; only this constructor fills Server, Database and Username.
    /// </summary>
    public MsSQLStorageSettings(string server, string database, string username, string password)
        : this("MsSQLBinary Single Parameter Storage") {
        Server = server;
        Database = database;
        Username = username;
        ConnectionString = $"Data Source={server}; Initial Catalog={database}; User Id='{username}'; Password='***';";
        SetPassword(password);
    }

    /// <summary>
    /// SecurityString, when present, becomes the password; otherwise _password stays null.
    /// </summary>
    public MsSQLStorageSettings(IConnectionString connectionString)
        : this("MsSQLBinary ConnectionStringStorage") {
        ConnectionString = connectionString.ConnString;
        if (connectionString.SecurityString != null) {
            SetPassword(connectionString.SecurityString);
        }
    }

    #endregion Constructors

    #region Properties

    public string ConnectionString { get; set; } = "";

    [XmlIgnore]
    public string Server { get; private set; }

    [XmlIgnore]
    public string Database { get; private set; }

    [XmlIgnore]
    public string Username { get; private set; }

    /// <summary>
    /// Encrypted on read and decrypted on write, so copying Password between instances keeps the
    /// plain value.
    /// </summary>
    public string Password {
        get => encryptionBase.Encrypt(_password);

        set => _password = encryptionBase.Decrypt(value);
    }

    #endregion Properties

    #region Methods

    public void SetPassword(string password) { _password = password; }

    public string GetPassword() { return _password; }

    #endregion Methods

    #region Properties

    /// <summary>
    /// Built from the fixed prefix and the connection string alone.
    /// </summary>
    public override string IdentificationString => "MsSQLPlain_" + ConnectionString;

    #endregion Properties

    #region Methods

    /// <summary>
    /// Embeds the given password in plain form, unlike the four-argument constructor.
    /// </summary>
    public static string CreateConnectionString(string server, string database, string username, string password) {
        return $"Data Source={server}; Initial Catalog={database}; User Id='{username}'; Password='{password}';";
    }

    /// <summary>
    /// Connection string keys that are missing give null properties, which are dropped from the
    /// JSON.
    /// </summary>
    public override TcIoTAlySP_StorageSpecificInfo GetStorageSpecificInfo() {
        var connStringEntries = ParseKeyValueConnectionString(ConnectionString);
        return new MsSQLStoreSettingsInfo {
            Server = connStringEntries.TryGetValue("Data Source", out var dataSource) ? dataSource : null,
            Database = connStringEntries.TryGetValue("Initial Catalog", out var initialCatalog) ? initialCatalog : null,
            Username = connStringEntries.TryGetValue("User Id", out var userId) ? userId : null,
        };
    }

    /// <summary>
    /// False when the file yields no settings or the copy fails.
    /// </summary>
    public override bool Read(string path) { return Read_return<MsSQLStorageSettings>(path)?.Copy(this) ?? false; }

    /// <summary>
    /// Writes this instance's connection string and password into settings only after the base copy
    /// succeeds; errors are logged and give false.
    /// </summary>
    public bool Copy(MsSQLStorageSettings settings) {
        try {
            if (base.Copy(settings)) {
                settings.ConnectionString = ConnectionString;
                settings.Password = Password;
                return true;
            }
        } catch (Exception ex) {
            ASP_Logging.LogServerError("Could not copy Settings: " + ex.Message);
        }
        return false;
    }

    #endregion Methods

    public override void _Remove() {}
}
