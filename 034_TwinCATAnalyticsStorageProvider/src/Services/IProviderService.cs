using System;
using TwinCAT.Analytics.StorageProvider.Server.Services.Helper;

namespace TwinCAT.Analytics.StorageProvider.Services
{
    public interface IProviderService : IDisposable
    {
        /// <summary>
        /// Default number of allowed send failures for provider services; shared as a constant on
        /// the interface so implementations use one value.
        /// </summary>
        public const int MaxSendFailures_Default = 10;

        /// <summary>
        /// Start the service
        /// </summary>
        void Start();

        /// <summary>
        /// Stop the service
        /// </summary>
        void Stop();

        /// <summary>
        /// reinitialize the service
        /// </summary>
        void Reload();

        /// <summary>
        /// Error event, that could possibly occur while running the service
        /// </summary>
        event EventHandler<ProviderErrorEventArgs> ProviderError;
    }
}
