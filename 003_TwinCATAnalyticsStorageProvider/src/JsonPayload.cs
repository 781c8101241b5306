using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Text;
using TwinCAT.Analytics.StorageProvider.Crypto;
using TwinCAT.IoT.Definition;

namespace TwinCAT.Analytics.StorageProvider
{
    /// <summary>
    /// Base for JSON messages; when built with encryption, the whole serialized text is encrypted
    /// on send and decrypted on receive, otherwise plain UTF-8 JSON is used.
    /// </summary>
    public class JsonPayload : IJsonPayload, IDisposable
    {
        private TcIoTEncryptionBase _Crypto;
        private string _JsonString;

        #region Constructor-Destructor

        /// <summary>
        /// 
        /// </summary>
        /// <param name="encrypted"></param>
        public JsonPayload(bool encrypted)
        {
            // _Crypto stays null for unencrypted payloads; every encrypt and decrypt step checks
            // for null instead of using a flag.
            if (encrypted)
            {
                _Crypto = new TcIoTEncryptionBase();
            }

            _JsonString = string.Empty;
        }
        #endregion


        #region Properties

        /// <summary>
        /// Instead of a string ToJsonPayload() implement the property ToJsonString
        /// which creates the string. 
        /// </summary>
        [JsonIgnore]
        public string JsonString
        {
            get { return _JsonString; }
        }

        /// <summary>
        /// Collects JSON members that have no matching property, so unknown keys survive a receive
        /// and resend round trip.
        /// </summary>
        [JsonExtensionData]
        [System.Xml.Serialization.XmlIgnore]
        public System.Collections.Generic.IDictionary<string, object> AdditionalKeys { get; set; }

        /// <summary>
        /// DEPRECATED: Please use the method ToRawData() insead!!!!
        /// This property will be removed in the near future to prevent parasitic jitter.
        /// </summary>
        [JsonIgnore]
        public byte[] RawData
        {
            get 
            { 
                return ToRawData(); 
            }
        }

        #endregion

        #region Methods


        /// <summary>
        /// Converts the data to be sent into the publish data string
        /// </summary>
        /// <returns>Json formatted string.</returns>
        public override string ToString()
        {
            return GenerateJsonString();
        }

        /// <summary>
        /// This method need permanent implementation in the inherited class!
        /// If the inherited class provider a more efficient way to serialize, than use it.
        /// </summary>
        /// <returns>Byte array containing the Json string.</returns>
        public virtual byte[] ToRawData()
        {
            return ToRawData(this);
        }

        /// <summary>
        /// The caller's payload is serialized, but the encryptor of this instance is applied, so
        /// the sender decides whether the bytes are encrypted.
        /// </summary>
        protected byte[] ToRawData(JsonPayload payload)
        {
            string jsonStr = payload.GenerateJsonString();
            // Encryption works on the finished JSON text before UTF-8 encoding, so the receiver
            // must decode UTF-8 first and then decrypt.
            if (_Crypto != null)
            {
                jsonStr = _Crypto.Encrypt(jsonStr);
            }

            return Encoding.UTF8.GetBytes(jsonStr);
        }

        protected string GenerateJsonString()
        {
            // Null properties are left out of the output, so an unset optional field is missing
            // rather than written as null.
            return JsonConvert.SerializeObject(this, Formatting.Indented, new JsonSerializerSettings()
            { NullValueHandling = NullValueHandling.Ignore });
        }

        /// <summary>
        /// Returns false for null, empty, or undecodable or undecryptable input; on failure
        /// _JsonString may already hold the raw undecrypted text.
        /// </summary>
        protected bool CreateJsonString(byte[] jsonData)
        {
            if ((jsonData == null) || (jsonData.Length == 0))
            {
                return false;
            }

            try
            {
                _JsonString = Encoding.UTF8.GetString(jsonData);
                if (_Crypto != null)
                {
                    _JsonString = _Crypto.Decrypt(_JsonString);
                }
            }
            catch
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Any parse or decrypt error is swallowed, so the object keeps its defaults or is only
        /// partly filled; callers cannot tell a failure from an empty message.
        /// </summary>
        protected virtual void Init(byte[] data)
        {
            try
            {
                if (CreateJsonString(data))
                {
                    JsonConvert.PopulateObject(JsonString, this);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// The text is stored before parsing, so JsonString holds the input even when
        /// PopulateObject fails; it is never decrypted here.
        /// </summary>
        protected virtual void Init(string jsonData)
        {
            try
            {
                _JsonString = jsonData;
                JsonConvert.PopulateObject(JsonString, this);
            }
            catch (Exception)
            {
            }
        }
        #endregion

  
        #region IDisposable Support
        private bool disposedValue = false;

        protected virtual void OnDispose()
        {
        }

        /// <summary>
        /// disposedValue makes repeated Dispose calls do nothing; subclasses put their cleanup in
        /// OnDispose, which runs only on explicit disposal.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    OnDispose();

                    _JsonString = null;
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
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
