/*
 * Reports the server, database and user name of a binary SQL Server storage as JSON, omitting any
 * property that is null.
 */
using Newtonsoft.Json;
using TwinCAT.Analytics.StorageProvider.Helper.Properties;

namespace TwinCAT.Analytics.StorageProvider.Storage.Settings;

/// <summary>
/// MsSQL store settings info
/// </summary>
public class MsSQLStoreSettingsInfo : TcIoTAlySP_StorageSpecificInfo
{
    /// <summary>
    /// Left null, and so omitted, when the connection string lacks Data Source.
    /// </summary>
    [JsonProperty(PropertyName = "Server", NullValueHandling = NullValueHandling.Ignore)]
    public string Server { get; set; }

    [JsonProperty(PropertyName = "Database", NullValueHandling = NullValueHandling.Ignore)]
    public string Database { get; set; }

    [JsonProperty(PropertyName = "Username", NullValueHandling = NullValueHandling.Ignore)]
    public string Username { get; set; }
}
