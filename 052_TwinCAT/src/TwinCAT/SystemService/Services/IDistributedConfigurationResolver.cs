using TwinCAT.Ads;

namespace TwinCAT.SystemService.Services
{
    /// <summary>
    /// provides functionality to resolve a distributed
    /// configuration file based on the given part of the distributed configuration
    /// </summary>
    public interface IDistributedConfigurationResolver
    {
        /// <summary>
        /// Gets the currentstartup project (*.tsmcat).
        /// for a distributed configuration. the file can only be resolved based on
        /// the current system configuration.
        /// </summary>
        /// <param name="netId">the AmsNetId of the c# configuration on build time. typically the local NETId</param>
        /// <returns>C:\TwinCAT\Startup\StartupConfiguration.tsmcat which is used on server site at server startup</returns>
        string GetCurrentConfigurationFileName(AmsNetId netId);
    }
}
