namespace TwinCAT.Ads.Configuration
{
    /// <summary>
    /// Configuration for IP-Communication: IP-Address of the ADS device.
    /// </summary>
    public class IPConfig
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public IPConfig()
        {
        }

        /// <summary>
        /// Defaults to an empty string, not null.
        /// </summary>
        private string _address = string.Empty;
        /// <summary>
        /// The IP address of the ADS device.
        /// </summary>
        public string IP { get { return _address; } set { _address = value; } }
    }
}
