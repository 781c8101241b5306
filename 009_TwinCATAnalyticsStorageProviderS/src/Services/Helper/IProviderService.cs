/*
 * Contract for providers that report errors through ProviderError and share one default limit on
 * send failures.
 */
using System;

namespace TwinCAT.Analytics.StorageProvider.StorageSlave.Services.Helper
{
    public interface IProviderService
    {
        /// <summary>
        /// ProvideMessages.SendAll compares its failure count against this value, so a full pass
        /// stops at the eleventh failed send.
        /// </summary>
        public const int MaxSendFailures_Default = 10;
        event EventHandler<SlaveProviderErrorEventArgs> ProviderError;
    }
}
