using System.Diagnostics;

namespace TwinCAT.Ads
{
    /// <summary>
    /// ResultDeviceInfo
    /// </summary>
    [DebuggerDisplay("Result = {ErrorCode}, Name = {Name}, Version = {AdsVersion}")]
    public class ResultDeviceInfo : ResultAds
    {
        private readonly string _name;
        private AdsVersion _version;

        /// <summary>
        /// The name
        /// </summary>
        public string Name => _name;


        /// <summary>
        /// The version
        /// </summary>
        public AdsVersion Version => _version;


        /// <summary>
        /// Initializes a new instance of the <see cref="ResultDeviceInfo" /> class.
        /// </summary>
        /// <param name="errorCode">The error code.</param>
        /// <param name="name">The name.</param>
        /// <param name="version">The version.</param>
        /// <param name="invokeId">The invoke identifier.</param>
        public ResultDeviceInfo(AdsErrorCode errorCode, string name, AdsVersion version, uint invokeId)
            : base(errorCode, invokeId)
        {
            // Stored as given, without a null check.
            _name = name;
            _version = version;
        }

        /// <summary>
        /// Name and version are exposed only on success; any error code yields DeviceInfo.Empty,
        /// whatever values were passed in.
        /// </summary>
        public DeviceInfo DeviceInfo => (ErrorCode.Succeeded() == true) ? new DeviceInfo(Name, Version): DeviceInfo.Empty;
    }
}
