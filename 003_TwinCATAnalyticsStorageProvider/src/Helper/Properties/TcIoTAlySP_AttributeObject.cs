/*
 * Holds one key/value string pair that Json.NET writes as "key" and "value"; the parameterless
 * constructor starts both as empty strings rather than null.
 */
using Newtonsoft.Json;

namespace TwinCAT.Analytics.StorageProvider.Helper.Properties;

public class TcIoTAlySP_AttributeObject
{
    public TcIoTAlySP_AttributeObject()
    {
        Key = string.Empty;
        Value = string.Empty;
    }

    public TcIoTAlySP_AttributeObject(string key, string value)
    {
        Key = key;
        Value = value;
    }

    [JsonProperty(PropertyName = "key")]
    public string Key { get; set; }

    [JsonProperty(PropertyName = "value")]
    public string Value { get; set; }
}
