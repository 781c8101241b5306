using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using TwinCAT.IoT.Definition;

namespace TwinCAT.IoT.Communication.PayLoad
{
    /// <summary>
    /// Base type for JSON payloads. Derived classes use the byte-array constructor and then fill
    /// their properties from JsonString.
    /// </summary>
    public class JsonPayload
        : IJsonPayload
        , IDisposable
    {
        /// <summary>
        /// Holds JSON as string representation
        /// </summary>
        string _JsonString;

        /// <summary>
        /// Initializes a new instance of the <see cref="JsonPayload"/> class.
        /// </summary>
        public JsonPayload()
        {
            _JsonString = String.Empty;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="JsonPayload"/> class.
        /// </summary>
        /// <param name="jsonData">The json data.</param>
        /// <param name="encrypted">if set to <c>true</c> [encrypted].</param>
        public JsonPayload(byte[] jsonData, bool encrypted = false)
        {
            // Null or empty input leaves _JsonString null, not empty, and derived classes reject
            // it through String.IsNullOrEmpty.
            if (jsonData == null || jsonData.Length == 0)
                return;

            _JsonString = System.Text.Encoding.UTF8.GetString(jsonData);

            // Decryption runs on the UTF-8 text, so an encrypted payload must be UTF-8 bytes of
            // the encrypted string.
            if (encrypted)
                _JsonString = Encryption.DecryptString(_JsonString);
        }

        /// <summary>
        /// Gets the JSON string.
        /// </summary>
        /// <value>
        /// The json string.
        /// </value>
        [JsonIgnore]
        public string JsonString
        {
            get { return _JsonString; }
        }

        /// <summary>
        /// Gets or sets the additional keys.
        /// </summary>
        /// <value>
        /// The additional keys.
        /// </value>
        [JsonExtensionData, System.Xml.Serialization.XmlIgnore]
        public IDictionary<string, object> AdditionalKeys { get; set; }

        /// <summary>
        /// Gets the raw data.
        /// </summary>
        /// <value>
        /// The raw data.
        /// </value>
        [JsonIgnore]
        public byte[] RawData
        {
            // The bytes are built again from the current properties on every read; they are not
            // the bytes that were received. Null properties are left out, and JsonString is
            // excluded by JsonIgnore.
            get { return System.Text.Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(this, Formatting.Indented, new JsonSerializerSettings() { NullValueHandling = NullValueHandling.Ignore })); }
        }

        /// <summary>
        /// Returns a <see cref="System.String"/> that represents this instance.
        /// </summary>
        /// <returns>
        /// A <see cref="System.String"/> that represents this instance.
        /// </returns>
        public override string ToString()
        {
            return JsonConvert.SerializeObject(this, Formatting.Indented, new JsonSerializerSettings() { NullValueHandling = NullValueHandling.Ignore });
        }

        /// <summary>
        /// Returns the raw byte-array.
        /// </summary>
        /// <returns>
        /// Byte-array presentation of this instance.
        /// </returns>
        public byte[] ToRawData()
        {
            return RawData;
        }

        /// <summary>
        /// Called on Dispose
        /// </summary>
        protected virtual void OnDispose()
        {

        }

        #region IDisposable Support
        private bool disposedValue = false;

        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    OnDispose();

                    // Derived classes clear their own fields in OnDispose, which runs before the
                    // base clears the JSON text.
                    _JsonString = null;
                }

                disposedValue = true;
            }
        }

        // This code added to correctly implement the disposable pattern.
        public void Dispose()
        {
            // Do not change this code. Put cleanup code in Dispose(bool disposing) above.
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion
    }

    /// <summary>
    /// Holds the BinaryStream.
    /// </summary>
    public class TcIoTBinaryStream_Data
        : IDisposable
    {
        #region IDisposable Support
        /// <summary>
        /// Holds a value indicating if a call to <see cref="Dispose(bool)"/> was received.
        /// </summary>
        bool disposedValue = false;
        #endregion

        /// <summary>
        /// Creates an new instance of BinaryData class with a TcBinaryStream.
        /// </summary>
        /// <param name="data"></param>
        public TcIoTBinaryStream_Data(byte[] data = null)
        {
            // Null input becomes an empty array, so Data and RawData are never null after
            // construction.
            if (data == null)
                data = new byte[0]; // create an empty packet to hold an valid structure

            // create BinaryStream from data
            Data = new Stream.TcIoTBinaryStream(data, true);

            RawData = data;
        }

        /// <summary>
        /// Gets or sets the Data
        /// </summary>
        /// <value>
        /// Holds the Data
        /// </value>
        public Stream.TcIoTBinaryStream Data { get; set; }

        /// <summary>
        /// Gets the Raw data
        /// </summary>
        /// <value>
        /// The Raw data
        /// </value>
        public byte[] RawData { get; }

        /// <summary>
        /// Creates an short string info about this class.
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            return $"BinaryStream: ( Start:{Data.StartTimestamp} | Send:{Data.EndTimestamp} | Samples:{Data.SampleCount} )";
        }

        #region IDisposable Support

        /// <summary>
        /// Called on a Dispose_ing pattern
        /// </summary>
        /// <param name="disposing"></param>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    Data?.Dispose();
                }

                disposedValue = true;
            }
        }

        /// <summary>
        /// This code added to correctly implement the disposable pattern.
        /// </summary>
        public void Dispose()
        {
            // Do not change this code. Put cleanup code in Dispose(bool disposing) above.
            Dispose(true);
        }
        #endregion
    }

    /// <summary>
    /// Holds the JsonStream.
    /// </summary>
    public class TcIoTJsonStream_Data
        : IDisposable
    {
        #region IDisposable Support
        /// <summary>
        /// Holds a value indicating if a call to <see cref="Dispose(bool)"/> was received.
        /// </summary>
        bool disposedValue = false;
        #endregion

        /// <summary>
        /// Creates an new instance of JsonStream data class.
        /// </summary>
        public TcIoTJsonStream_Data()
        {
            Data = new Stream.TcIoTJsonStream();
        }

        /// <summary>
        /// Creates an new instance of JsonStream data class with a TcJsonStream.
        /// </summary>
        /// <param name="stream">The stream holding the Data</param>
        /// <param name="symInfo">The Symbol informations</param>
        public TcIoTJsonStream_Data(System.IO.Stream stream, Stream.TcIoTSymbolStream symInfo = null)
        {
            // The stream must be seekable; it is always read from position 0, whatever its current
            // position.
            stream.Seek(0, System.IO.SeekOrigin.Begin);
            var data = new byte[stream.Length];
            // A single Read call may return fewer bytes than requested, and its return value is
            // not checked here.
            stream.Read(data, 0, data.Length);
            _rawData = data;

            // An empty stream leaves Json and Data null, while the byte-array constructor always
            // creates Data; Hash and CreateSymbols need Json.
            if (data == null || data.Length == 0)
                return;

            // create Json from data
            Json = new TcJson(RawDataString);

            // create JsonStream
            Data = new Stream.TcIoTJsonStream(Json, symInfo);
        }

        /// <summary>
        /// Creates an new instance of JsonStream data class.
        /// </summary>
        /// <param name="data">The Data</param>
        /// <param name="symInfo">The Symbol informations</param>
        public TcIoTJsonStream_Data(byte[] data, Stream.TcIoTSymbolStream symInfo = null)
        {
            _rawData = data;

            if (data == null || data.Length == 0)
            {
                // Data is never null here, but Json stays null, so Hash throws a
                // NullReferenceException for empty input; AddOrUpdateJsonClient catches that.
                Data = new Stream.TcIoTJsonStream();
                return; // create an empty packet to hold an valid structure
            }

            // create Json from data
            Json = new TcJson(RawDataString);

            // create JsonStream
            Data = new Stream.TcIoTJsonStream(Json, symInfo);
        }

        /// <summary>
        /// Gets or sets the Data
        /// </summary>
        /// <value>
        /// Holds the Data
        /// </value>
        public Stream.TcIoTJsonStream Data { get; set; }

        TcJson Json { get; }

        /// <summary>
        /// Holds the hash of the data structure. 
        /// Useful to detect changes in the Json structure.
        /// </summary>
        public Guid Hash => Json.Hash;

        byte[] _rawData;

        /// <summary>
        /// Gets the raw data
        /// </summary>
        /// <value>
        /// The raw data
        /// </value>
        public byte[] RawData
        {
            get { return _rawData; }
        }

        /// <summary>
        /// Gets the raw data string
        /// </summary>
        /// <value>
        /// The raw data string
        /// </value>
        public string RawDataString
        {
            // Encoding.Default is UTF-8 on .NET 8.
            get { return System.Text.Encoding.Default.GetString(RawData); }
        }

        /// <summary>
        /// Creates symbol from Json
        /// </summary>
        /// <returns></returns>
        public Stream.TcIoTSymbolStream CreateSymbols()
        {
            // Types must be registered before the symbols that use them, so there are two passes
            // over Json.Values.
            using (var symFactory = new Stream.TcIoTSymbolFactory(null, true))
            {
                foreach (var new_value in Json.Values)
                {
                    if (new_value.DataType == "STRING")
                    {
                        // Every STRING or WSTRING value registers its own type by size, so equal
                        // sizes are passed to the factory more than once.
                        symFactory.CreateStringType(new_value.Size);
                    }

                    if (new_value.DataType == "WSTRING")
                    {
                        symFactory.CreateWStringType(new_value.Size);
                    }

                    if (new_value.IsStructured)
                    {
                        symFactory.CreateStructuredType(new_value.DataType, new_value.ChildValues);
                    }
                }

                foreach (var new_value in Json.Values)
                {
                    var metaData = Json.MetaData.FindMetaData(new_value.Path);

                    // All symbols share group 0 and offset 0 because JSON values are found by
                    // name, not by address.
                    symFactory.AddNewSymbol(
                        instancePath: new_value.Name,
                        datatype: new_value.DataType,
                        size: new_value.Size,
                        iGroup: 0,
                        iOffset: 0,
                        comment: "TwinCAT Json",
                        attributes: metaData?.MetaData);
                }

                var symInfo = symFactory.GetRawBytes(out _);

                return new Stream.TcIoTSymbolStream(symInfo);
            }
        }

        /// <summary>
        /// Creates an short string info about this class.
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            return $"JsonStream: ( Timestamp:{Data.StartTimestamp} )";
        }

        #region IDisposable Support

        /// <summary>
        /// Called on a Dispose_ing pattern
        /// </summary>
        /// <param name="disposing"></param>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    Data?.Dispose();
                }

                disposedValue = true;
            }
        }

        /// <summary>
        /// This code added to correctly implement the disposable pattern.
        /// </summary>
        public void Dispose()
        {
            // Do not change this code. Put cleanup code in Dispose(bool disposing) above.
            Dispose(true);
        }
        #endregion
    }

    /// <summary>
    /// Converter for JSON Meta-Data
    /// </summary>
    /// <seealso cref="Newtonsoft.Json.JsonConverter" />
    class MetaDictionaryConverter
        : JsonConverter
    {
        /// <summary>
        /// Determines whether this instance can convert the specified object type.
        /// </summary>
        /// <param name="objectType">Type of the object.</param>
        /// <returns>
        ///   <c>true</c> if this instance can convert the specified object type; otherwise, <c>false</c>.
        /// </returns>
        public override bool CanConvert(Type objectType)
        {
            return true;
        }

        /// <summary>
        /// Reads the JSON representation of the object.
        /// </summary>
        /// <param name="reader">The <see cref="JsonReader" /> to read from.</param>
        /// <param name="objectType">Type of the object.</param>
        /// <param name="existingValue">The existing value of object being read.</param>
        /// <param name="serializer">The calling serializer.</param>
        /// <returns>
        /// The object value.
        /// </returns>
        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            // An existing Dictionary<string, string> is filled in place; any other existing value
            // is replaced by a new dictionary.
            var value = existingValue != null && existingValue is Dictionary<string, string> ? existingValue as Dictionary<string, string> : new Dictionary<string, string>();

            //While not the end of the object
            while (reader.Read())
            {
                switch (reader.TokenType)
                {
                    case JsonToken.PropertyName:
                        // Nested objects and arrays are stored as their JSON text, so the
                        // dictionary only ever holds strings.
                        string propertyName = reader.Value.ToString();

                        // Move to the value
                        reader.Read();

                        // For a key that already exists, Populate is given a string, and
                        // Newtonsoft cannot populate a string, so a duplicate key here throws.
                        if (value.TryGetValue(propertyName, out string stringValue))
                            serializer.Populate(reader, stringValue);
                        else
                        {
                            if (reader.TokenType == JsonToken.StartObject)
                            {
                                var jObject = serializer.Deserialize<JObject>(reader);
                                value.Add(propertyName, jObject.ToString());
                            }
                            else if (reader.TokenType == JsonToken.StartArray)
                            {
                                var jArray = serializer.Deserialize<JArray>(reader);
                                value.Add(propertyName, jArray.ToString());
                            }
                            else
                                value.Add(propertyName, reader.Value.ToString());
                        }

                        break;
                    case JsonToken.EndObject:
                        // Returns at the EndObject of the current level, because the nested
                        // objects were already consumed by Deserialize.
                        return value;
                }
            }

            return value;
        }

        /// <summary>
        /// Writes the JSON representation of the object.
        /// </summary>
        /// <param name="writer">The <see cref="JsonWriter" /> to write to.</param>
        /// <param name="value">The value.</param>
        /// <param name="serializer">The calling serializer.</param>
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            if (value is Dictionary<string, string> values)
            {
                writer.WriteStartObject();
                foreach (var kvp in values)
                {
                    writer.WritePropertyName(kvp.Key);

                    try
                    {
                        // Values that parse as a JSON object are written back as nested objects,
                        // and anything else goes out as a string. An array that ReadJson stored as
                        // text therefore comes back as a string.
                        JObject jobj = JObject.Parse(kvp.Value);
                        jobj.WriteTo(writer);
                    }
                    catch
                    {
                        writer.WriteValue(kvp.Value);
                    }
                }
                writer.WriteEndObject();
            }
        }
    }
}
