using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using TwinCAT.Analytics.StorageProvider.Helper.Definitions;
using TwinCAT.Analytics.StorageProvider.Logger;
using TwinCAT.Analytics.StorageProvider.Server;
using TwinCAT.Analytics.StorageProvider.Settings;

namespace TwinCAT.Analytics.StorageProvider.HostBuilder
{
    /// <summary>
    /// Reads the provider settings (ASPConfigSettings_V2; default settings are created when there
    /// are none), starts the logging and connects the server; a changed default storage or broker
    /// is saved in the settings. Stopping the host disconnects the server.
    /// </summary>
    internal class StorageProviderHostedService : IHostedService
    {
        private readonly TF3520_ServiceConfig Config;
        private AnalyticsStorageProviderServer Server;

        public StorageProviderHostedService(TF3520_ServiceConfig config)
        {
            Config = config;
        }

        public Task StartAsync(CancellationToken cancellationToken)
        {
            var settings = new ASPConfigSettings_V2();
            if (!settings.Read())
                settings = ASPConfigSettings_V2.CreateDefault();
            var provider = settings.ProviderSettings;
            ASP_Logging.Start(ASPDefinitions.sLogFileFolder, provider.DebugLog, provider.TraceEventLogs);

            Server = new AnalyticsStorageProviderServer(new AnalyticsStorageProviderSettings(provider.ProviderMainTopic, provider.ProviderGuid,
                Config.DaemonName, provider.ProviderComment, false, settings.StorageGuid, settings.MQTTBrokerGuid, provider.DebugLogmode,
                settings.RecordDataDescUpdateIntervalMs, settings.HistStreamDescUpdateIntervalMs, settings.SlaveStatDescUpdateIntervalMs,
                settings.ServiceStatUpdateIntervalMs, settings.MaxHistoricalStreamsPerClient));
            Server.DefaultStorageChanged += settings.OnDefaultStorageChanged;
            Server.DefaultBrokerChanged += settings.OnDefaultBrokerChanged;
            // Connect waits for the ADS router before anything else: the host goes on running
            // (and can be stopped) meanwhile.
            _ = Server.Connect();
            return Task.CompletedTask;
        }

        public async Task StopAsync(CancellationToken cancellationToken)
        {
            await Server.Disconnect();
            ASP_Logging.Stop();
        }
    }
}
