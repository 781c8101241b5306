// Stand-in for the maker's ADS library (not served): called members only, written from the callers.
using System;

namespace TwinCAT.Ads
{
    /// <summary>
    /// Until disposed, the connection sends every request, also while it would fail fast (see <see cref="AdsClient.FailFast"/>).
    /// </summary>
    public sealed class FailFastHandlerDisabler : IDisposable
    {
        private AdsClient? _client;

        public FailFastHandlerDisabler(IConnection connection)
        {
            _client = connection as AdsClient;
            _client?.DisableFailFast(true);
        }

        public void Dispose()
        {
            _client?.DisableFailFast(false);
            _client = null;
        }
    }
}
