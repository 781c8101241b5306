using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using TwinCAT.IoT.Definition;

namespace TwinCAT.IoT.Communication.PayLoad
{
    /// <summary>
    /// Payload that describes the device; the JSON property names are camelCase.
    /// </summary>
    public class DeviceInfo
        : JsonPayload
        , IDeviceInfo
    {

        /// <summary>
        /// Initializes a new instance of the <see cref="DeviceInfo"/> class.
        /// </summary>
        public DeviceInfo()
            : base()
        {
            TwinCATVersion = string.Empty;
            DeviceName = string.Empty;
            Hostname = string.Empty;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="DeviceInfo"/> class.
        /// </summary>
        /// <param name="data">The data.</param>
        /// <exception cref="ArgumentException">Data is not a valid JSON string (DeviceInfo)</exception>
        public DeviceInfo(byte[] data)
            : base(data, false)
        {
            // Null or empty bytes make JsonString null, so this throws ArgumentException instead
            // of failing inside the JSON parser.
            if (String.IsNullOrEmpty(JsonString))
                throw new ArgumentException("Data is not a valid JSON string (DeviceInfo).", nameof(data));

            // parse json into instance
            JsonConvert.PopulateObject(JsonString, this);
        }

        /// <summary>
        /// Holds TwinCAT version and build information.
        /// </summary>
        /// <value>
        /// The twn cat version.
        /// </value>
        [JsonProperty(PropertyName = "twinCATVersion")]
        public string TwinCATVersion { get; set; }

        /// <summary>
        /// Holds device name information.
        /// </summary>
        /// <value>
        /// The name of the device.
        /// </value>
        [JsonProperty(PropertyName = "deviceName")]
        public string DeviceName { get; set; }

        /// <summary>
        /// Holds host name (network name of the PLC).
        /// </summary>
        /// <value>
        /// The name of the host.
        /// </value>
        [JsonProperty(PropertyName = "hostname")]
        public string Hostname { get; set; }

        protected override void OnDispose()
        {
            TwinCATVersion = null;
            DeviceName = null;
            Hostname = null;
        }
    }
}
