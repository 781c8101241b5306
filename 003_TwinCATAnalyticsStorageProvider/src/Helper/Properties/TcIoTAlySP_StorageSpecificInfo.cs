using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TwinCAT.Analytics.StorageProvider.Helper.Properties;

public class TcIoTAlySP_StorageSpecificInfo
{
    /// <summary>
    /// Additional storage-specific properties.
    /// </summary>
    [JsonProperty(PropertyName = "properties", NullValueHandling = NullValueHandling.Ignore)]
    public Dictionary<string, string> Properties { get; set; }

    /// <summary>
    /// Convert the storage-specific information object to a dictionary which can be consumed by the storage provider.
    /// Nested objects, e.g. Properties, are stored as their JSON text.
    /// </summary>
    /// <returns>A dictionary of storage-specific properties.</returns>
    public Dictionary<string, object> ToDictionary()
    {
        // Keys are compared without regard to case, so callers can look up "Properties" or
        // "properties".
        var dictionary = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        // round-trip through Json so that the keys follow the JsonProperty names above
        var objectAsJson = JsonConvert.SerializeObject(this, Formatting.None, new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore
        });
        // With nulls ignored, a null Properties yields no entry instead of a null value.
        foreach (var dictionaryRow in JObject.Parse(objectAsJson))
        {
            // if an object keep its JSON text, otherwise convert it to its object representation
            dictionary[dictionaryRow.Key] = dictionaryRow.Value.Type == JTokenType.Object
                ? dictionaryRow.Value.ToString()
                : dictionaryRow.Value.ToObject<object>();
        }

        return dictionary;
    }
}
