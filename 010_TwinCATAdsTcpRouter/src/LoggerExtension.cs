/*
 * Extension methods on AmsTcpIpRouter forward a message template and its arguments to the router's
 * Logger at the matching level, and drop the message when no logger is set.
 */
using Microsoft.Extensions.Logging;

namespace TwinCAT.Ads.TcpRouter
{
    static class LoggerExtension
    {
        /// <summary>
        /// The args fill the message's named placeholders in order, as in
        /// Microsoft.Extensions.Logging templates.
        /// </summary>
        internal static void LogInformation(this AmsTcpIpRouter router, string message, params object[] args)
        {
            // Reads router.Logger here and again below, so the logger must not be cleared
            // concurrently.
            if (router.Logger != null)
            {
                router.Logger.LogInformation(message, args);
            }
        }
        
        /// <summary>
        /// There is no Exception parameter, so exception details must travel in the message or
        /// args.
        /// </summary>
        internal static void LogError(this AmsTcpIpRouter router, string message, params object[] args)
        {
            if (router.Logger != null)
            {
                router.Logger.LogError(message, args);
            }
        }
        
        internal static void LogDebug(this AmsTcpIpRouter router, string message, params object[] args)
        {
            if (router.Logger != null)
            {
                router.Logger.LogDebug(message, args);
            }
        }
        
        /// <summary>
        /// Whether Trace and Debug entries appear depends on the logger's configured minimum level.
        /// </summary>
        internal static void LogTrace(this AmsTcpIpRouter router, string message, params object[] args)
        {
            if (router.Logger != null)
            {
                router.Logger.LogTrace(message, args);
            }
        }
        
        internal static void LogWarning(this AmsTcpIpRouter router, string message, params object[] args)
        {
            if (router.Logger != null)
            {
                router.Logger.LogWarning(message, args);
            }
        }
    }
}
