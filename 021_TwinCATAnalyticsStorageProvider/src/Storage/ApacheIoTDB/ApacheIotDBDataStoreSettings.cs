namespace TwinCAT.Analytics.StorageProvider.Storage.ApacheIoTDB;

using TwinCAT.Analytics.StorageProvider.StorageSlave.Storages.ApacheIoTDB;

/// <summary>
/// The connection values a DataStore_ApacheIoTDB and its items use, taken from the storage settings
/// (ApacheIoTDBStorageSettings writes the user as UserID, the store passes it on as User). A struct, so
/// each store and item holds its own copy.
/// </summary>
public struct ApacheIotDBDataStoreSettings
{
    public ApacheIotDBDataStoreSettings(string host, int port, int poolSize, string user, string password,
        int writeSessionsPerPool = 10, int writePoolSize = 6, int readSessionsPerPool = 5, int readPoolSize = 3)
    {
        Host = host;
        Port = port;
        PoolSize = poolSize;
        User = user;
        Password = password;
        WriteSessionsPerPool = writeSessionsPerPool;
        WritePoolSize = writePoolSize;
        ReadSessionsPerPool = readSessionsPerPool;
        ReadPoolSize = readPoolSize;
        Precision = null;
    }

    public string Host { get; set; }
    public int Port { get; set; }
    public int PoolSize { get; set; }
    public string User { get; set; }
    public string Password { get; set; }
    public int WriteSessionsPerPool { get; set; }
    public int WritePoolSize { get; set; }
    public int ReadSessionsPerPool { get; set; }
    public int ReadPoolSize { get; set; }

    /// <summary>
    /// Timestamp precision of the server; null until it is detected (SHOW VARIABLES) or set.
    /// </summary>
    internal IoTDBTimePrecision? Precision { get; set; }

    /// <summary>
    /// Host, port and user together identify the database, e.g. "db1:6667:root"; the password is
    /// left out. Clients with the same identification share one session pool.
    /// </summary>
    public string IdentificationString => $"{Host}:{Port}:{User}";
}
