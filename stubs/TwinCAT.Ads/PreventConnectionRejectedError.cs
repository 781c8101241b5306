// Stand-in for the maker's ADS library (not served): called members only, written from the callers.
using System;

namespace TwinCAT.Ads
{
    /// <summary>
    /// Until disposed, a failed request of the connection (a probe) neither marks the connection lost nor makes it
    /// refuse the following requests (fail fast, see <see cref="AdsClient.FailFast"/>).
    /// </summary>
    public sealed class PreventConnectionRejectedError : IDisposable
    {
        private AdsClient? _client;

        public PreventConnectionRejectedError(IConnection connection)
        {
            _client = connection as AdsClient;
            _client?.PreventRejection(true);
        }

        public void Dispose()
        {
            _client?.PreventRejection(false);
            _client = null;
        }
    }
}
