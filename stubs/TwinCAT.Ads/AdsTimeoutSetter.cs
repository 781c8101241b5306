// Stand-in for the maker's ADS library (not served): called members only, written from the callers.
using System;

namespace TwinCAT.Ads
{
    /// <summary>
    /// Sets the timeout of a connection until disposed, then restores it. A timeout of 0 or less keeps the connection's own.
    /// </summary>
    public sealed class AdsTimeoutSetter : IDisposable
    {
        private readonly IConnection _connection;
        private readonly int _timeout;

        public AdsTimeoutSetter(IConnection connection, int timeout)
        {
            _connection = connection;
            _timeout = connection.Timeout;
            if (timeout > 0)
            {
                connection.Timeout = timeout;
            }
        }

        public AdsTimeoutSetter(IConnection connection, TimeSpan timeout) : this(connection, (int)timeout.TotalMilliseconds)
        {
        }

        public void Dispose() => _connection.Timeout = _timeout;
    }
}
