/*
 * Carries a latitude, longitude and system source that Json.NET maps to the lower-case JSON names
 * set on each property.
 */
using Newtonsoft.Json;

namespace TwinCAT.Analytics.StorageProvider.Helper.Properties;

public class TcIoTAlySP_HistStreamInfo
{
    [JsonProperty(PropertyName = "latitude")]
    public double Latitude { get; set; }
    
    [JsonProperty(PropertyName = "longitude")]
    public double Longitude { get; set; }

    [JsonProperty(PropertyName = "systemSource")]
    public string SystemSource { get; set; }
}
