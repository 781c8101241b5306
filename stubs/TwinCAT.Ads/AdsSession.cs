// Stand-in for the maker's ADS library (not served): called members only, written from the callers.
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace TwinCAT.Ads
{
    /// <summary>
    /// A session to an ADS device (a port of a system) over the local AMS router; <see cref="AdsSessionBase.Connect"/>
    /// opens its <see cref="AdsConnection"/>.
    /// </summary>
    public class AdsSession : AdsSessionBase
    {
        public AdsSession(AmsAddress address, SessionSettings settings, IConfiguration? configuration, ILoggerFactory? loggerFactory, object? owner)
            : base(address, settings, configuration, loggerFactory, owner)
        {
        }

        public AdsSession(AmsAddress address, SessionSettings settings, object? owner) : this(address, settings, null, null, owner)
        {
        }

        public AdsSession(AmsAddress address, SessionSettings settings) : this(address, settings, null, null, null)
        {
        }
    }
}
