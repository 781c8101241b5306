using System;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using TwinCAT.Analytics.StorageProvider.Helper.Definitions;

namespace TwinCAT.Analytics.StorageProvider.HostBuilder
{
    /// <summary>
    /// The storage provider service: runs the server (StorageProviderHostedService) on the generic
    /// host until it is stopped (Ctrl+C, SIGTERM), with TF3520_ServiceConfig as the host options.
    /// </summary>
    internal static class Program
    {
        static async Task Main(string[] args)
        {
            var config = new TF3520_ServiceConfig
            {
                // the service name the console client (028) controls
                DaemonName = "TcAnalyticsStorageProvider",
                InstallPath = ASPDefinitions.sInstallPath,
                // Disconnect waits up to a minute for each storage slave to stop.
                ShutdownTimeout = TimeSpan.FromMinutes(2),
            };
            var builder = Host.CreateApplicationBuilder(args);
            builder.Services.AddSingleton(config);
            builder.Services.AddSingleton<IOptions<HostOptions>>(Options.Create<HostOptions>(config));
            builder.Services.AddHostedService<StorageProviderHostedService>();
            await builder.Build().RunAsync();
        }
    }
}
