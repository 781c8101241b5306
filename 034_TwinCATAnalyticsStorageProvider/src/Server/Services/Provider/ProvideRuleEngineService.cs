/*
 * Satisfies the provider-service lifecycle for the rule engine while exposing the instance server,
 * storage handle, settings and rule engine instance as public read-only properties. Start and
 * Reload do nothing, Stop only writes a log entry, and Dispose is empty. The lifecycle calls
 * therefore have no effect beyond that log line.
 */
using TwinCAT.Analytics.StorageProvider.Communication.Server;
using TwinCAT.Analytics.StorageProvider.Helper;
using TwinCAT.Analytics.StorageProvider.Logger;
using TwinCAT.Analytics.StorageProvider.RuleEngine;
using TwinCAT.Analytics.StorageProvider.Server.Services.Helper;
using TwinCAT.Analytics.StorageProvider.Services;
using TwinCAT.Analytics.StorageProvider.Settings;
using System;

namespace TwinCAT.Analytics.StorageProvider.Server.Services.Provider
{
    internal class ProvideRuleEngineService : IProviderService
    {
        /// <summary>
        /// Only stores the given references; none are checked for null.
        /// </summary>
        internal ProvideRuleEngineService(ITcAlyStorageProviderInstanceServer instanceServer, IStorageHandle storageHandler, AnalyticsStorageProviderSettings providerSettings, IRuleEngineInstance ruleEngine)
        {
            ProviderSettings = providerSettings;
            InstanceServer = instanceServer;
            StorageHandler = storageHandler;
            RuleEngineInstance = ruleEngine;
        }

        public AnalyticsStorageProviderSettings ProviderSettings { get; }
        public ITcAlyStorageProviderInstanceServer InstanceServer { get; }
        public IStorageHandle StorageHandler { get; }

        public IRuleEngineInstance RuleEngineInstance { get; }

        public event EventHandler<ProviderErrorEventArgs> ProviderError;

        public void Reload()
        {
            // Not needed
        }

        public void Start()
        {
            // Not needed
        }

        /// <summary>
        /// Writes a log entry only; there are no subscriptions to undo.
        /// </summary>
        public void Stop()
        {
            ASP_Logging.LogRuleEngineInfo("Provide RuleEngine stopped.");
        }

        /// <summary>
        /// Copies the delegate to a local before invoking, so a handler removed concurrently cannot
        /// cause a null reference.
        /// </summary>
        protected void OnProviderError(ProviderErrorEventArgs e)
        {
            EventHandler<ProviderErrorEventArgs> handler = ProviderError;
            handler?.Invoke(this, e);
        }

        public void Dispose()
        {
        }

    }
}
