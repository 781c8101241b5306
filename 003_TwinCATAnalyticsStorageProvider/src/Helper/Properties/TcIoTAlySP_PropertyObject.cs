/*
 * Groups a list of key/value attributes and a list of string labels for Json.NET; both lists start
 * empty, and a list set to null is left out of the JSON.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace TwinCAT.Analytics.StorageProvider.Helper.Properties;

public class TcIoTAlySP_PropertyObject
{
    public TcIoTAlySP_PropertyObject()
    {
        Attributes = new List<TcIoTAlySP_AttributeObject>();
        Labels = new List<string>();
    }

    [JsonProperty(PropertyName = "attributes", NullValueHandling = NullValueHandling.Ignore)]
    public List<TcIoTAlySP_AttributeObject> Attributes { get; set; }

    [JsonProperty(PropertyName = "labels", NullValueHandling = NullValueHandling.Ignore)]
    public List<string> Labels { get; set; }
}
