/*
 * Declares a factory contract that builds an IAmsServer from configuration settings and a logger
 * factory.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using System.ComponentModel.Composition;

namespace TwinCAT.Ads.Server
{
    public interface IAmsServerFactory
    {
        IAmsServer Create(IConfiguration configuration, ILoggerFactory loggerFactory);
    }
}
