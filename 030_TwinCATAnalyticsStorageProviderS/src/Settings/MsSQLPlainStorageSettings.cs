/*
 * Holds the settings for the plain SQL Server storage type: a connection string, a column mode,
 * and a password kept apart from the connection string. The password is kept in plain form in
 * memory, while the serialized Password property carries it encrypted and decrypts it when set.
 * Read loads a stored instance from a path and copies it into this one; Copy writes this
 * instance's values into another. GetStorageSpecificInfo reads the server, database and user back
 * out of the connection string for reporting.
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
/// Microsoft SQL database plain storage settings
/// </summary>
[Serializable]
[StorageType(eStoreType.MsSQL_Plain)]
public class MsSQLPlainStorageSettings : SlaveSettings_WithType
{
    #region Fields

    /// <summary>
    /// Used by the Password property to encrypt on get and decrypt on set.
    /// </summary>
    TcIoTEncryptionBase encryptionBase = new(new TwinCAT.IoT.Encryption());

    /// <summary>
    /// The intended ColumnMode values; the property itself accepts any string.
    /// </summary>
    public const string ColumnMode_Single = "Single";
    public const string ColumnMode_Group = "Grouped";

    string _password;

    #endregion Fields

    #region Constructors

    /// <summary>
    /// Uses a fixed default name.
    /// </summary>
    public MsSQLPlainStorageSettings()
        : this("AutoGenMsSQLPlainStorage") {}

    /// <summary>
    /// Defaults to a maximum write length of 1024 and passes 30000 (1000 * 30) as the last base
    /// argument.
    /// </summary>
    public MsSQLPlainStorageSettings(string name, long maxWriteLength = 1024L)
        : base(eStoreType.MsSQL_Plain, name, "", "", new(typeof(SlaveSettings), [typeof(MsSQLPlainStorageSettings)]), maxWriteLength, 1000L * 30) {}

    public MsSQLPlainStorageSettings(Guid storageGuid)
        : base(storageGuid, new(typeof(SlaveSettings), [typeof(MsSQLPlainStorageSettings)])) {}

    public MsSQLPlainStorageSettings(Guid storageGuid, string folderPath)
        : base(storageGuid, folderPath, new(typeof(SlaveSettings), [typeof(MsSQLPlainStorageSettings)])) {}

    public MsSQLPlainStorageSettings(StorageSetting_V2 storageSettings)
        : base(storageSettings, new(typeof(SlaveSettings), [typeof(MsSQLPlainStorageSettings)])) { ConnectionString = storageSettings.StorageConnString; }

    /// <summary>
    /// The stored connection string shows the password masked as ***; the real password is kept
    /// only through SetPassword. Server, Database and Username are set only by this constructor.
    /// </summary>
    public MsSQLPlainStorageSettings(string server, string database, string username, string password)
        : this("MsSQLPlain Single Parameter Storage") {
        Server = server;
        Database = database;
        Username = username;
        ConnectionString = $"Data Source={server}; Initial Catalog={database}; User Id='{username}'; Password='***';";
        SetPassword(password);
    }

    /// <summary>
    /// The password comes from SecurityString when present; otherwise _password stays null.
    /// </summary>
    public MsSQLPlainStorageSettings(IConnectionString connectionString)
        : this("MsSQLPlain ConnectionString Storage") {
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
    /// The getter returns the encrypted form and the setter decrypts, so assigning one instance's
    /// Password to another carries the plain value over unchanged.
    /// </summary>
    public string Password {
        get => encryptionBase.Encrypt(_password);

        set => _password = encryptionBase.Decrypt(value);
    }

    public string ColumnMode { get; set; } = ColumnMode_Single;

    #endregion Properties

    #region Methods

    public void SetPassword(string password) { _password = password; }

    public string GetPassword() { return _password; }

    #endregion Methods

    #region Properties

    /// <summary>
    /// Combines the connection string and the column mode, so the same database with a different
    /// column mode gives a different identifier.
    /// </summary>
    public override string IdentificationString => "MsSQLPlain_" + ConnectionString + "_" + ColumnMode;

    #endregion Properties

    #region Methods

    /// <summary>
    /// Unlike the four-argument constructor, puts the given password into the string in plain form.
    /// </summary>
    public static string CreateConnectionString(string server, string database, string username, string password) {
        return $"Data Source={server}; Initial Catalog={database}; User Id='{username}'; Password='{password}';";
    }

    /// <summary>
    /// Keys missing from the connection string map to null, which the info class leaves out of its
    /// JSON.
    /// </summary>
    public override TcIoTAlySP_StorageSpecificInfo GetStorageSpecificInfo() {
        var connStringEntries = ParseKeyValueConnectionString(ConnectionString);
        return new MsSQLPlainStoreSettingsInfo {
            Server = connStringEntries.TryGetValue("Data Source", out var dataSource) ? dataSource : null,
            Database = connStringEntries.TryGetValue("Initial Catalog", out var initialCatalog) ? initialCatalog : null,
            Username = connStringEntries.TryGetValue("User Id", out var userId) ? userId : null,
            ColumnMode = ColumnMode,
        };
    }

    /// <summary>
    /// Returns false when nothing could be read from path or when the copy fails.
    /// </summary>
    public override bool Read(string path) { return Read_return<MsSQLPlainStorageSettings>(path)?.Copy(this) ?? false; }

    /// <summary>
    /// Copies from this instance into settings, not the reverse; Server, Database and Username are
    /// not copied. Exceptions are logged and reported as false.
    /// </summary>
    public bool Copy(MsSQLPlainStorageSettings settings) {
        try {
            if (base.Copy(settings)) {
                settings.ConnectionString = ConnectionString;
                settings.Password = Password;
                settings.ColumnMode = ColumnMode;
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
