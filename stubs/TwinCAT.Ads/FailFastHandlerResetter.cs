// Stand-in for the maker's ADS library (not served): called members only, written from the callers.
namespace TwinCAT.Ads
{
    /// <summary>
    /// Clears the fail-fast state of a connection (see <see cref="AdsClient.FailFast"/>): its next request is sent.
    /// </summary>
    public static class FailFastHandlerResetter
    {
        public static void Reset(IConnection? connection) => (connection as AdsClient)?.ResetFailFast();
    }
}
