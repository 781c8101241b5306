/*
 * Extends the generic host's HostOptions with a daemon name and install path, both settable only
 * within this assembly.
 */
using Microsoft.Extensions.Hosting;

namespace TwinCAT.Analytics.StorageProvider.HostBuilder
{
    public class TF3520_ServiceConfig : HostOptions
    {
        public string DaemonName { get; internal set; }
        public string InstallPath { get; internal set; }

        public TF3520_ServiceConfig()
        {
        }
    }
}
