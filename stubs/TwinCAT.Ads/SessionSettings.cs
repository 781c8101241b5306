// Stand-in for the maker's ADS library (not served): called members only, written from the callers.
namespace TwinCAT.Ads
{
    /// <summary>
    /// Settings of an <see cref="AdsSession"/>: the request timeout and whether the connection fails fast
    /// (refuses requests for a while after a target did not answer).
    /// </summary>
    public class SessionSettings : ISessionSettings
    {
        public const int DefaultCommunicationTimeout = 5000;

        public SessionSettings(int timeout)
        {
            Timeout = timeout;
        }

        /// <summary>Default settings: 5 s timeout, fail fast.</summary>
        public static SessionSettings Default => new(DefaultCommunicationTimeout);

        /// <summary>Every request goes through to the target, also after a timeout (state changes, restarts).</summary>
        public static SessionSettings FastWriteThrough => new(DefaultCommunicationTimeout) { FailFast = false };

        /// <summary>Timeout of a request in ms.</summary>
        public int Timeout { get; set; }

        /// <summary>After a timeout, requests are refused at once for one timeout period.</summary>
        public bool FailFast { get; set; } = true;

        public AccessCapabilities Capabilities { get; set; }
    }
}
