using Microsoft.Extensions.Logging;
using System.Diagnostics.CodeAnalysis;
using TwinCAT.Ams;

namespace TwinCAT.Ads
{
    /// <summary>
    /// Specialized LocalAmsNetIdResearcher for server-side usage
    /// </summary>
    public class ServerNetIdResearcher : LocalNetIdResearcher
    {
        /// <summary>
        /// Tries to retrieve the local AmsNetId
        /// 
        /// Overriden for server-side usage
        /// </summary>
        /// <param name="logger">the logger instance</param>
        /// <param name="local">The local AmsNetId</param>
        /// <returns>True if methods succeeded</returns>
        public override bool TryGetLocalNetId(ILogger logger, [NotNullWhen(true)] out AmsNetId local)
        {
            // Configuration takes precedence; the router is asked only when no NetId was found
            // there.
            bool success = TryGetNetIdFromConfiguration(logger, out local);
            if (!success)
            {
                success = TryGetFromRouter(logger, out local);
            }

            return success;
        }

        /// <summary>
        /// Gets the local AmsNetId from the router
        /// </summary>
        /// <param name="logger">the logger instance</param>
        /// <param name="local">The local AmsNetId</param>
        /// <returns>True if methods succeeded</returns>
        protected static bool TryGetFromRouter(ILogger logger, [NotNullWhen(true)] out AmsNetId local)
        {
            AmsNetId netId = null;
            local = null;

            netId = Server.AmsServerNet.LocalNetId;
            // An Empty NetId counts as not found, so a router that has no usable address makes the
            // lookup fail instead of returning an Empty value.
            if (netId != null && netId != AmsNetId.Empty)
            {
                local = netId;
                return true;
            }
            else
            {
                // Assigning null on failure keeps the NotNullWhen(true) contract for callers that
                // ignore the return value.
                local = null;
                return false;
            }
        }
    }
}
