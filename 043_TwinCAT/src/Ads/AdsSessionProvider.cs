using System.ComponentModel.Composition;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace TwinCAT.Ads
{
    /// <summary>
    /// The "Ads" session provider that the communication service composes from the assemblies beside
    /// this library (<see cref="SessionProviderComposition"/>): it creates <see cref="AdsSession"/>s.
    /// </summary>
    [Export(typeof(ISessionProvider))]
    [ExportMetadata("SessionProvider", "Ads")]
    public class AdsSessionProvider : ISessionProvider<AdsSession, AmsAddress, SessionSettings>
    {
        public string Name => "Ads";

        public AccessCapabilities Capabilities => AccessCapabilities.None;

        public AdsSession Create(AmsAddress address, SessionSettings settings, IConfiguration configuration, ILoggerFactory loggerFactory)
            => new AdsSession(address, settings, configuration, loggerFactory, null);

        public ISession Create(object address, ISessionSettings settings, IConfiguration configuration, ILoggerFactory loggerFactory)
            => Create((AmsAddress)address, (SessionSettings)settings, configuration, loggerFactory);
    }
}
