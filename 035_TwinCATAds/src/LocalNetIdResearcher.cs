using System;
using System.Diagnostics.CodeAnalysis;
using Microsoft.Extensions.Logging;
using TwinCAT.Ads.Configuration;

namespace TwinCAT.Ads
{
    /// <summary>
    /// Finds the AmsNetId of the local system: from the environment variable <c>AmsRouter__NetId</c>
    /// (the configuration key AmsRouter:NetId), else from the StaticRoutes.xml of the application folder.
    /// </summary>
    public class LocalNetIdResearcher
    {
        /// <summary>The environment variable that holds the local NetId.</summary>
        public const string NetIdEnvironmentVariable = "AmsRouter__NetId";

        /// <summary>Tries the environment, then the configuration.</summary>
        public virtual bool TryGetLocalNetId(ILogger logger, [NotNullWhen(true)] out AmsNetId local)
            => TryGetNetIdFromEnvironment(logger, out local) || TryGetNetIdFromConfiguration(logger, out local);

        public static bool TryGetNetIdFromEnvironment(ILogger logger, [NotNullWhen(true)] out AmsNetId netId)
        {
            var value = Environment.GetEnvironmentVariable(NetIdEnvironmentVariable);
            if (AmsNetId.TryParse(value, out netId))
            {
                logger?.LogInformation("Local NetId '{NetId}' taken from environment variable '{Variable}'", netId, NetIdEnvironmentVariable);
                return true;
            }
            return false;
        }

        public static bool TryGetNetIdFromConfiguration(ILogger logger, [NotNullWhen(true)] out AmsNetId netId)
        {
            netId = null;
            if (StaticRoutesLoader.LoadRoutesConfig(null, out var staticRoutes, out _, out _) && staticRoutes.NetId != null && !staticRoutes.NetId.IsEmpty)
            {
                netId = staticRoutes.NetId;
                logger?.LogInformation("Local NetId '{NetId}' taken from StaticRoutes.xml", netId);
                return true;
            }
            return false;
        }
    }
}
