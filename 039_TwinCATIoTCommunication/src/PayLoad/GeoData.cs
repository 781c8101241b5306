using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Globalization;
using TwinCAT.IoT.Definition;

namespace TwinCAT.IoT.Communication.PayLoad
{
    /// <summary>
    /// Location payload in which the coordinates are kept as strings, exactly as received.
    /// </summary>
    public class GeoData
        : JsonPayload
        , IGeoData
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="GeoData"/> class.
        /// </summary>
        public GeoData()
            : base()
        {
            Address = string.Empty;
            Latitude = string.Empty;
            Longitude = string.Empty;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="GeoData"/> class.
        /// </summary>
        /// <param name="data">The data.</param>
        /// <exception cref="ArgumentException">Data is not a valid JSON string (GeoData)</exception>
        public GeoData(byte[] data)
            : base(data, false)
        {
            // Null or empty bytes make JsonString null, so this throws ArgumentException instead
            // of failing inside the JSON parser.
            if (String.IsNullOrEmpty(JsonString))
                throw new ArgumentException("Data is not a valid JSON string (GeoData).", nameof(data));

            // parse json into instance
            JsonConvert.PopulateObject(JsonString, this);
        }

        /// <summary>
        /// Holds geo addresses.
        /// </summary>
        /// <value>
        /// The address.
        /// </value>
        [JsonProperty(PropertyName = "address")]
        public string Address { get; set; }

        /// <summary>
        /// Holds geo latitude information.
        /// </summary>
        /// <value>
        /// The latitude.
        /// </value>
        [JsonProperty(PropertyName = "latitude")]
        public string Latitude { get; set; }

        /// <summary>
        /// Holds geo longitude information.
        /// </summary>
        /// <value>
        /// The longitude.
        /// </value>
        [JsonProperty(PropertyName = "longitude")]
        public string Longitude { get; set; }

        /// <summary>
        /// The decimal-degree value is derived from Latitude. Text that does not parse, or a null
        /// value, gives 0, which cannot be told apart from a real 0.
        /// </summary>
        [JsonIgnore]
        public double DD_Latitude
        {
            get
            {
                // The invariant culture requires a '.' decimal separator: "48.5" gives 48.5, while
                // "48,5" fails and gives 0.
                double value = 0;
                if (Latitude != null)
                    double.TryParse(Latitude, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
                return value;
            }
        }

        /// <summary>
        /// Same rules as DD_Latitude: null or text that does not parse gives 0.
        /// </summary>
        [JsonIgnore]
        public double DD_Longitude
        {
            get
            {
                double value = 0;
                if (Longitude != null)
                    double.TryParse(Longitude, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
                return value;
            }
        }

        protected override void OnDispose()
        {
            Address = null;
            Latitude = null;
            Longitude = null;
        }
    }
}
