using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace TwinCAT.Analytics.StorageProvider.Helper.Properties
{
    /// <summary>
    /// Strongly typed container for stream metadata.
    /// Wraps a dictionary so that the round-tripped JSON looks like:
    /// {
    ///   "Pressure.rPressure": { "Unit":"hPa", "DisplayName":"Pressure" },
    ///   "Temperature.TemperatureSetPoint":{ ... },
    ///   "Recording":{ ... }
    /// }
    /// </summary>
    [JsonDictionary]
    public class TcIoTAlySP_StreamDescMetadata : Dictionary<string, Dictionary<string, object>>
    {
        /// <summary>
        /// These reserved keys share one case-insensitive namespace with symbol names. A symbol
        /// called "Recording" overwrites that section, and a symbol whose name starts with
        /// "RecordID_" is hidden from GetSymbolProperties.
        /// </summary>
        private const string HistStreamInfoKey = "HistStreamInfo";
        private const string StorageSpecificInfoKey = "StorageSpecificInfo";
        private const string RecordingPropertyKey = "Recording";
        private const string RecordPropertyPrefix = "RecordID_";
        private const string LoggerPropertiesKey = "LoggerProperties";
        private const string StreamPropertiesKey = "StreamProperties";
        private const string DevicePropertiesKey = "DeviceProperties";

        /// <summary>
        /// The case-insensitive comparer makes "recording" and "Recording" the same entry, for
        /// writes and for the TryGetValue lookups in the getters.
        /// </summary>
        public TcIoTAlySP_StreamDescMetadata()
            : base(StringComparer.OrdinalIgnoreCase)
        {
        }

        /// <summary>
        /// Adds a collection of symbol property objects to the metadata.
        /// </summary>
        /// <param name="symbolPropertíes"></param>
        public void AddSymbolsProperty(List<TcIoTAlySP_SymbolPropertyObject> symbolPropertíes)
        {
            // A null list is a no-op. Each element is validated on its own, so a bad entry throws
            // after the earlier entries have already been written.
            if (symbolPropertíes != null)
            {
                foreach (var sym in symbolPropertíes)
                {
                    AddSymbolProperty(sym);
                }
            }
        }

        /// <summary>
        /// Adds a symbol property object to the metadata.
        /// </summary>
        /// <param name="symbolProperty"></param>
        /// <exception cref="ArgumentException"></exception>
        public void AddSymbolProperty(TcIoTAlySP_SymbolPropertyObject symbolProperty)
        {
            // A null object and a blank name both raise ArgumentException, not
            // ArgumentNullException.
            if (symbolProperty == null || string.IsNullOrWhiteSpace(symbolProperty.SymbolName))
            {
                throw new ArgumentException("SymbolPropertyObject or SymbolName is null/empty.");
            }

            // Write order matters here. DisplayName and Labels go in first, so an attribute keyed
            // "DisplayName" or "Labels" in any casing replaces them, and a later attribute wins
            // over an earlier one with the same key.
            var bucket = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

            // Optional metadata
            if (!string.IsNullOrWhiteSpace(symbolProperty.DisplayName))
                bucket["DisplayName"] = symbolProperty.DisplayName;

            // The caller's list is stored by reference, so later changes to that list show up in
            // this metadata.
            if (symbolProperty.Labels != null && symbolProperty.Labels.Count > 0)
                bucket["Labels"] = symbolProperty.Labels;

            if (symbolProperty.Attributes != null && symbolProperty.Attributes.Count > 0)
            {
                foreach (var attr in symbolProperty.Attributes)
                {
                    if (!string.IsNullOrWhiteSpace(attr.Key))
                        bucket[attr.Key] = attr.Value;
                }
            }

            // The bucket replaces any earlier entry for this symbol as a whole. With nothing to
            // store, the stale entry is dropped so an emptied symbol does not reappear in
            // GetSymbolProperties.
            if (bucket.Count > 0)
            {
                // Always write the key when there really is metadata
                this[symbolProperty.SymbolName] = bucket;
            }
            else
            {
                // Remove any stale metadata that may have existed before
                if (ContainsKey(symbolProperty.SymbolName))
                    Remove(symbolProperty.SymbolName);
            }
        }

        /// <summary>
        /// Adds a recording-level property object under the fixed key "Recording" only
        /// if there is real metadata to store (Labels, Attributes, etc.).
        /// </summary>
        /// <param name="recordingProperty"></param>
        /// <exception cref="ArgumentException"></exception>
        public void AddRecordingProperty(TcIoTAlySP_PropertyObject recordingProperty)
        {
            // This writes recording-level labels and attributes only; see the replace rule in
            // _AddRecordingProperty about DeviceProperties.
            _AddRecordingProperty(RecordingPropertyKey, recordingProperty);
        }

        /// <summary>
        /// Adds a record-level property object under the key "RecordID_{recordID}" only
        /// if there is real metadata to store (Labels, Attributes, etc.).
        /// </summary>
        /// <param name="recordID"></param>
        /// <param name="recordingProperty"></param>
        public void AddRecordProperty(long recordID, TcIoTAlySP_PropertyObject recordingProperty)
        {
            // Example: recordID 42 gives the key "RecordID_42". A negative ID such as -5 gives
            // "RecordID_-5", which GetRecordProperties still parses back to -5.
            _AddRecordingProperty($"{RecordPropertyPrefix}{recordID}", recordingProperty);
        }

        /// <summary>
        /// Adds logger properties for a specific record.
        /// Logger properties are stored under the key "LoggerProperties" within the RecordID_{recordID} object.
        /// </summary>
        /// <param name="recordID">The record ID</param>
        /// <param name="loggerProperties">Dictionary of logger properties</param>
        public void AddRecordLoggerProperties(long recordID, Dictionary<string, string> loggerProperties)
        {
            // Null or empty input leaves any LoggerProperties already stored for this record
            // untouched; it does not clear them.
            if (loggerProperties == null || loggerProperties.Count == 0)
                return;

            string recordKey = $"{RecordPropertyPrefix}{recordID}";
            // The record entry is created before sanitizing, so input whose keys are all blank
            // still leaves an empty RecordID_ entry behind.
            if (!TryGetValue(recordKey, out var recordMetadata) || recordMetadata == null)
            {
                recordMetadata = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                this[recordKey] = recordMetadata;
            }

            // Sanitize logger properties
            var sanitized = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var kvp in loggerProperties)
            {
                if (!string.IsNullOrWhiteSpace(kvp.Key))
                    sanitized[kvp.Key] = kvp.Value; // preserve null/empty values
            }

            // If every key was blank, an existing LoggerProperties container is kept rather than
            // removed.
            if (sanitized.Count > 0)
                recordMetadata[LoggerPropertiesKey] = sanitized;
        }

        /// <summary>
        /// Adds stream properties for a specific record.
        /// Stream properties are stored under the key "StreamProperties" within the RecordID_{recordID} object.
        /// </summary>
        /// <param name="recordID">The record ID</param>
        /// <param name="streamProperties">Dictionary of stream properties</param>
        public void AddRecordStreamProperties(long recordID, Dictionary<string, string> streamProperties)
        {
            // Same rules as AddRecordLoggerProperties: null or empty input changes nothing, and
            // existing StreamProperties are only ever replaced, never cleared.
            if (streamProperties == null || streamProperties.Count == 0)
                return;

            string recordKey = $"{RecordPropertyPrefix}{recordID}";
            // Creating the record entry here lets stream properties exist for a record that has no
            // labels or attributes.
            if (!TryGetValue(recordKey, out var recordMetadata) || recordMetadata == null)
            {
                recordMetadata = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                this[recordKey] = recordMetadata;
            }

            // Sanitize stream properties
            var sanitized = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var kvp in streamProperties)
            {
                if (!string.IsNullOrWhiteSpace(kvp.Key))
                    sanitized[kvp.Key] = kvp.Value; // preserve null/empty values
            }

            if (sanitized.Count > 0)
                recordMetadata[StreamPropertiesKey] = sanitized;
        }

        /// <summary>
        /// Adds device properties to the "Recording" object (not to logger properties).
        /// Device properties belong to the recording level, not the record level.
        /// </summary>
        /// <param name="deviceProperties">Dictionary of device properties</param>
        public void AddRecordingDeviceProperties(Dictionary<string, string> deviceProperties)
        {
            // Unlike the record-level containers, empty input clears DeviceProperties. The
            // Recording entry itself stays, even if it is now empty.
            if (deviceProperties == null || deviceProperties.Count == 0)
            {
                // If device properties are empty, remove them if they exist
                if (TryGetValue(RecordingPropertyKey, out var recordingMetadataEmpty) && recordingMetadataEmpty != null)
                {
                    recordingMetadataEmpty.Remove(DevicePropertiesKey);
                }
                return;
            }

            // Get or create the Recording object
            if (!TryGetValue(RecordingPropertyKey, out var recordingMetadata) || recordingMetadata == null)
            {
                recordingMetadata = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                this[RecordingPropertyKey] = recordingMetadata;
            }

            // Sanitize device properties
            var sanitized = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var kvp in deviceProperties)
            {
                if (!string.IsNullOrWhiteSpace(kvp.Key))
                    sanitized[kvp.Key] = kvp.Value; // preserve null/empty values
            }

            // If every key was blank, the container is also cleared, matching the empty-input
            // branch above.
            if (sanitized.Count > 0)
                recordingMetadata[DevicePropertiesKey] = sanitized;
            else
                recordingMetadata.Remove(DevicePropertiesKey);
        }

        /// <summary>
        /// Removes all properties (including record-level metadata) for a specific record.
        /// </summary>
        /// <param name="recordID">The record ID</param>
        /// <returns>True if the record metadata was found and removed, false otherwise</returns>
        public bool RemoveRecordProperties(long recordID)
        {
            string recordKey = $"{RecordPropertyPrefix}{recordID}";
            // This drops labels, attributes and the nested LoggerProperties and StreamProperties
            // in one step. It returns false when no entry exists for the ID.
            return Remove(recordKey);
        }


        /// <summary>
        /// Adds a recording-level property object under the specified key 
        /// if there is real metadata to store (Labels, Attributes, etc.).
        /// </summary>
        /// <param name="key">The key to store the property under</param>
        /// <param name="recordingProperty">The property object to store</param>
        private void _AddRecordingProperty(string key, TcIoTAlySP_PropertyObject recordingProperty)
        {
            // A null object raises ArgumentException. An object with no labels or attributes is
            // valid and clears the key.
            if (recordingProperty == null)
            {
                throw new ArgumentException("PropertyObject is null.");
            }

            var bucket = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

            // Extract user-supplied metadata (Labels + Attributes)
            if (recordingProperty.Labels != null && recordingProperty.Labels.Count > 0)
                bucket["Labels"] = recordingProperty.Labels;

            // Attribute keys are case-insensitive and later ones win. An attribute named "Labels"
            // replaces the labels stored above.
            if (recordingProperty.Attributes != null && recordingProperty.Attributes.Count > 0)
            {
                foreach (var attr in recordingProperty.Attributes)
                {
                    if (!string.IsNullOrWhiteSpace(attr.Key))
                        bucket[attr.Key] = attr.Value;
                }
            }

            // Only store a key if we actually have something useful to save
            if (bucket.Count > 0)
            {
                // This replaces the whole entry, so DeviceProperties, LoggerProperties or
                // StreamProperties stored under the same key are lost. Call AddRecordingProperty
                // or AddRecordProperty before the matching container methods.
                this[key] = bucket;
            }
            else
            {
                // Remove stale data if there's no metadata anymore
                if (ContainsKey(key))
                    Remove(key);
            }
        }

        /// <summary>
        /// Adds hist stream info under the key "HistStreamInfo".
        /// Removes the key if there is nothing to store.
        /// </summary>
        /// <param name="histStreamInfo"></param>
        public void AddHistStreamInfo(TcIoTAlySP_HistStreamInfo histStreamInfo)
        {
            // Null leaves an existing HistStreamInfo entry in place; only an object with nothing
            // set removes it.
            if (histStreamInfo == null)
                return;

            var bucket = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

            // Zero counts as unset, so a coordinate of exactly 0 is not stored. Example: Latitude
            // 0 with Longitude 8.5 stores only Longitude.
            if (histStreamInfo.Latitude != 0)
                bucket["Latitude"] = histStreamInfo.Latitude;

            if (histStreamInfo.Longitude != 0)
                bucket["Longitude"] = histStreamInfo.Longitude;

            if (!string.IsNullOrWhiteSpace(histStreamInfo.SystemSource))
                bucket["SystemSource"] = histStreamInfo.SystemSource;

            if (bucket.Count > 0)
            {
                this[HistStreamInfoKey] = bucket;
            }
            else
            {
                if (ContainsKey(HistStreamInfoKey))
                    Remove(HistStreamInfoKey);
            }
        }

        /// <summary>
        /// Adds storage-specific info to metadata under the key "StorageSpecificInfo".
        /// This always contains key-value pairs only.
        /// </summary>
        /// <param name="storageSpecificInfo"></param>
        public void AddStorageSpecificInfo(TcIoTAlySP_StorageSpecificInfo storageSpecificInfo)
        {
            if (storageSpecificInfo == null)
                return;

            // An empty dictionary removes the section, so the section is never kept as an empty
            // object.
            var bucket = storageSpecificInfo.ToDictionary();

            if (bucket.Count > 0)
            {
                this[StorageSpecificInfoKey] = bucket;
            }
            else
            {
                if (ContainsKey(StorageSpecificInfoKey))
                    Remove(StorageSpecificInfoKey);
            }
        }

        /// <summary>
        /// Returns a <see cref="TcIoTAlySP_PropertyObject"/> from the dictionary’s "Recording" key.
        /// If not present, returns an empty property object.
        /// </summary>
        /// <returns></returns>
        public TcIoTAlySP_PropertyObject GetRecordingProperties()
        {
            // A Recording entry that holds only DeviceProperties yields an object with empty
            // Labels and Attributes, because ParsePropertyObject skips that container.
            if (!TryGetValue(RecordingPropertyKey, out var recDict))
            {
                return new TcIoTAlySP_PropertyObject(); // empty
            }

            return ParsePropertyObject(recDict);
        }

        /// <summary>
        /// Returns a <see cref="TcIoTAlySP_PropertyObject"/> from the dictionary under the key "RecordID_{recordId}".
        /// If not present, returns an empty property object.
        /// </summary>
        /// <param name="recordId"></param>
        /// <returns></returns>
        public TcIoTAlySP_PropertyObject GetRecordProperty(long recordId)
        {
            string key = $"{RecordPropertyPrefix}{recordId}";
            if (!TryGetValue(key, out var recDict))
            {
                return new TcIoTAlySP_PropertyObject(); // empty
            }

            return ParsePropertyObject(recDict);
        }

        /// <summary>
        /// Gets the logger properties for a specific record.
        /// </summary>
        /// <param name="recordId">The record ID</param>
        /// <returns>Dictionary of logger properties, or empty dictionary if not found</returns>
        public Dictionary<string, string> GetRecordLoggerProperties(long recordId)
        {
            // The returned dictionary uses the default case-sensitive comparer, unlike the stored
            // one.
            var result = new Dictionary<string, string>();

            string recordKey = $"{RecordPropertyPrefix}{recordId}";
            if (!TryGetValue(recordKey, out var recordMetadata) || recordMetadata == null)
                return result;

            if (!recordMetadata.TryGetValue(LoggerPropertiesKey, out var loggerPropertiesObj) || loggerPropertiesObj == null)
                return result;

            // Type checks run in this order: the Dictionary<string, string> written by
            // AddRecordLoggerProperties, a generic object map, a JObject, then a JSON string. Any
            // other type yields an empty result.
            if (loggerPropertiesObj is IDictionary<string, string> loggerPropertiesDict)
            {
                foreach (var kvp in loggerPropertiesDict)
                {
                    result[kvp.Key] = kvp.Value;
                }
            }
            else if (loggerPropertiesObj is IDictionary<string, object> objDict)
            {
                foreach (var kvp in objDict)
                {
                    result[kvp.Key] = kvp.Value?.ToString();
                }
            }
            else if (loggerPropertiesObj is JObject jObj)
            {
                foreach (var prop in jObj)
                {
                    result[prop.Key] = prop.Value?.ToString();
                }
            }
            else if (loggerPropertiesObj is string jsonString)
            {
                // JObject.Parse throws a JsonReaderException when the string is not a JSON object,
                // and that exception reaches the caller.
                foreach (var prop in JObject.Parse(jsonString))
                {
                    result[prop.Key] = prop.Value?.ToString();
                }
            }

            return result;
        }

        /// <summary>
        /// Gets the stream properties for a specific record.
        /// </summary>
        /// <param name="recordId">The record ID</param>
        /// <returns>Dictionary of stream properties, or empty dictionary if not found</returns>
        public Dictionary<string, string> GetRecordStreamProperties(long recordId)
        {
            var result = new Dictionary<string, string>();

            string recordKey = $"{RecordPropertyPrefix}{recordId}";
            if (!TryGetValue(recordKey, out var recordMetadata) || recordMetadata == null)
                return result;

            if (!recordMetadata.TryGetValue(StreamPropertiesKey, out var streamPropertiesObj) || streamPropertiesObj == null)
                return result;

            // Same type order as GetRecordLoggerProperties; a string value must hold a JSON object
            // or parsing throws.
            if (streamPropertiesObj is IDictionary<string, string> streamPropertiesDict)
            {
                foreach (var kvp in streamPropertiesDict)
                {
                    result[kvp.Key] = kvp.Value;
                }
            }
            else if (streamPropertiesObj is IDictionary<string, object> objDict)
            {
                foreach (var kvp in objDict)
                {
                    result[kvp.Key] = kvp.Value?.ToString();
                }
            }
            else if (streamPropertiesObj is JObject jObj)
            {
                foreach (var prop in jObj)
                {
                    result[prop.Key] = prop.Value?.ToString();
                }
            }
            else if (streamPropertiesObj is string jsonString)
            {
                foreach (var prop in JObject.Parse(jsonString))
                {
                    result[prop.Key] = prop.Value?.ToString();
                }
            }

            return result;
        }

        /// <summary>
        /// Gets the device properties from the "Recording" object (not from logger properties).
        /// Device properties belong to the recording level.
        /// </summary>
        /// <returns>Dictionary of device properties, or empty dictionary if not found</returns>
        public Dictionary<string, string> GetRecordingDeviceProperties()
        {
            var result = new Dictionary<string, string>();

            if (!TryGetValue(RecordingPropertyKey, out var recordingMetadata) || recordingMetadata == null)
                return result;

            if (!recordingMetadata.TryGetValue(DevicePropertiesKey, out var devicePropertiesObj) || devicePropertiesObj == null)
                return result;

            // Same type order as the logger and stream getters, but read from the Recording entry
            // instead of a RecordID_ entry.
            if (devicePropertiesObj is IDictionary<string, string> deviceDict)
            {
                foreach (var kvp in deviceDict)
                {
                    result[kvp.Key] = kvp.Value;
                }
            }
            else if (devicePropertiesObj is IDictionary<string, object> objDict)
            {
                foreach (var kvp in objDict)
                {
                    result[kvp.Key] = kvp.Value?.ToString();
                }
            }
            else if (devicePropertiesObj is JObject jObj)
            {
                foreach (var prop in jObj)
                {
                    result[prop.Key] = prop.Value?.ToString();
                }
            }
            else if (devicePropertiesObj is string jsonString)
            {
                foreach (var prop in JObject.Parse(jsonString))
                {
                    result[prop.Key] = prop.Value?.ToString();
                }
            }

            return result;
        }

        /// <summary>
        /// Returns all record-level property objects keyed by recordID.
        /// </summary>
        /// <returns></returns>
        public Dictionary<long, TcIoTAlySP_PropertyObject> GetRecordProperties()
        {
            var result = new Dictionary<long, TcIoTAlySP_PropertyObject>();

            foreach (var kvp in this)
            {
                // Look for keys like "RecordID_123"
                if (kvp.Key.StartsWith(RecordPropertyPrefix, StringComparison.OrdinalIgnoreCase))
                {
                    string idPart = kvp.Key.Substring(RecordPropertyPrefix.Length);
                    if (long.TryParse(idPart, out long recID))
                    {
                        result[recID] = ParsePropertyObject(kvp.Value);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Returns a list of <see cref="TcIoTAlySP_SymbolPropertyObject"/> by enumerating
        /// every dictionary key except "Recording", "HistStreamInfo", "StorageSpecificInfo"
        /// or keys prefixed with "RecordID_".
        /// </summary>
        /// <returns></returns>
        public List<TcIoTAlySP_SymbolPropertyObject> GetSymbolProperties()
        {
            var symbolProperties = new List<TcIoTAlySP_SymbolPropertyObject>();

            // Every key that is not reserved is treated as a symbol, and the result follows the
            // dictionary's enumeration order.
            foreach (var kvp in this)
            {
                // Exclude special/top-level keys
                if (kvp.Key.Equals(RecordingPropertyKey, StringComparison.OrdinalIgnoreCase)
                    || kvp.Key.StartsWith(RecordPropertyPrefix, StringComparison.OrdinalIgnoreCase)
                    || kvp.Key.Equals(HistStreamInfoKey, StringComparison.OrdinalIgnoreCase)
                    || kvp.Key.Equals(StorageSpecificInfoKey, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                symbolProperties.Add(ParseSymbolPropertyObject(kvp.Key, kvp.Value));
            }

            return symbolProperties;
        }

        /// <summary>
        /// Converts a dictionary to a <see cref="TcIoTAlySP_PropertyObject"/> (recording/record level).
        /// "Labels" is a top-level array. Everything else goes into Attributes.
        /// Special containers (LoggerProperties, StreamProperties, DeviceProperties) are excluded.
        /// </summary>
        private static TcIoTAlySP_PropertyObject ParsePropertyObject(Dictionary<string, object> dict)
        {
            // Attribute values are flattened with ToString, so a stored number or nested object
            // comes back as its string form.
            var propertyObj = new TcIoTAlySP_PropertyObject
            {
                Attributes = new List<TcIoTAlySP_AttributeObject>(),
                Labels = new List<string>()
            };

            foreach (var kvp in dict)
            {
                // A List<string> or JArray matches IEnumerable<object> through covariance. A plain
                // string does not match, since IEnumerable<char> has a value-type element, so it
                // reaches the single-label branch. Null items are dropped, and any other value
                // type leaves Labels empty.
                if (kvp.Key.Equals("Labels", StringComparison.OrdinalIgnoreCase))
                {
                    // Expect either an enumerable of objects, or a single string
                    if (kvp.Value is IEnumerable<object> labelsEnumerable)
                    {
                        propertyObj.Labels = labelsEnumerable
                            .Select(x => x?.ToString())
                            .Where(x => x != null)
                            .ToList();
                    }
                    else if (kvp.Value is string labelSingle)
                    {
                        propertyObj.Labels = new List<string> { labelSingle };
                    }
                }
                else if (kvp.Key.Equals(LoggerPropertiesKey, StringComparison.OrdinalIgnoreCase) ||
                         kvp.Key.Equals(StreamPropertiesKey, StringComparison.OrdinalIgnoreCase) ||
                         kvp.Key.Equals(DevicePropertiesKey, StringComparison.OrdinalIgnoreCase))
                {
                    // Skip logger properties, stream properties, and device properties - they're stored separately
                    continue;
                }
                else
                {
                    // Everything else is an attribute
                    propertyObj.Attributes.Add(new TcIoTAlySP_AttributeObject
                    {
                        Key = kvp.Key,
                        Value = kvp.Value?.ToString()
                    });
                }
            }

            return propertyObj;
        }

        /// <summary>
        /// Converts a dictionary (under the symbol name) to a <see cref="TcIoTAlySP_SymbolPropertyObject"/>.
        /// The symbol name is non-null, "DisplayName" is a string, "Labels" is an array,
        /// and everything else goes into Attributes.
        /// </summary>
        private static TcIoTAlySP_SymbolPropertyObject ParseSymbolPropertyObject(string symbolName, Dictionary<string, object> dict)
        {
            // Unlike ParsePropertyObject, this does not skip LoggerProperties, StreamProperties or
            // DeviceProperties; such keys on a symbol come back as attributes.
            var symbolProp = new TcIoTAlySP_SymbolPropertyObject
            {
                SymbolName = symbolName,   // never null
                Attributes = new List<TcIoTAlySP_AttributeObject>(),
                Labels = new List<string>()
            };

            foreach (var kvp in dict)
            {
                if (kvp.Key.Equals("DisplayName", StringComparison.OrdinalIgnoreCase))
                {
                    // A stored null sets DisplayName to null, replacing the empty string from the
                    // constructor. An absent key keeps the empty string.
                    symbolProp.DisplayName = kvp.Value?.ToString();
                }
                else if (kvp.Key.Equals("Labels", StringComparison.OrdinalIgnoreCase))
                {
                    if (kvp.Value is IEnumerable<object> labelsEnumerable)
                    {
                        symbolProp.Labels = labelsEnumerable
                            .Select(x => x?.ToString())
                            .Where(x => x != null)
                            .ToList();
                    }
                    else if (kvp.Value is string labelSingle)
                    {
                        symbolProp.Labels = new List<string> { labelSingle };
                    }
                }
                else
                {
                    symbolProp.Attributes.Add(new TcIoTAlySP_AttributeObject
                    {
                        Key = kvp.Key,
                        Value = kvp.Value?.ToString()
                    });
                }
            }

            return symbolProp;
        }

        /// <summary>
        /// Gets the hist stream info. Returns null if not found.
        /// </summary>
        /// <returns></returns>
        public TcIoTAlySP_HistStreamInfo GetHistStreamInfo()
        {
            // This returns null only when the key is absent. A present entry always yields an
            // object, with missing or unparseable coordinates left at their defaults.
            if (!TryGetValue(HistStreamInfoKey, out var dict))
                return null;

            var info = new TcIoTAlySP_HistStreamInfo();

            if (dict.TryGetValue("Latitude", out var latObj) && latObj != null)
            {
                // Accepts a boxed double or text parsed with the invariant culture, e.g. "48.137".
                // Anything unparseable leaves the field unchanged.
                if (latObj is double d)
                    info.Latitude = d;
                else if (double.TryParse(latObj.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out var parsed))
                    info.Latitude = parsed;
            }

            if (dict.TryGetValue("Longitude", out var lonObj) && lonObj != null)
            {
                if (lonObj is double d)
                    info.Longitude = d;
                else if (double.TryParse(lonObj.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out var parsed))
                    info.Longitude = parsed;
            }

            if (dict.TryGetValue("SystemSource", out var sysObj))
                info.SystemSource = sysObj?.ToString();

            return info;
        }

        /// <summary>
        /// Gets the storage-specific info from metadata under the key "StorageSpecificInfo".
        /// Returns null if not found.
        /// </summary>
        /// <returns></returns>
        public TcIoTAlySP_StorageSpecificInfo GetStorageSpecificInfo()
        {
            // A section that is present but empty returns an object whose Properties is null, not
            // an empty dictionary.
            if (!TryGetValue(StorageSpecificInfoKey, out var dict))
                return null;

            var info = new TcIoTAlySP_StorageSpecificInfo();
            info.Properties = new Dictionary<string, string>();

            foreach (var kvp in dict)
            {
                info.Properties[kvp.Key] = kvp.Value?.ToString();
            }

            if (info.Properties.Count == 0)
                info.Properties = null;

            return info;
        }

    }
}
