/*
 * Builds a MEF composition from the DLLs in the executing assembly's folder and exposes the server
 * factories it imports. SafeDirectoryCatalog loads each top-level DLL as its own assembly catalog.
 * It keeps only catalogs with at least one part and skips files that fail to load with the caught
 * type, image or file errors. AmsServerComposition.Compose builds the container once and composes
 * itself, which fills AmsServerFactories through its ImportMany setter. GetServerFactory and
 * AmsServerImplementationNames then read those lazy exports by their metadata. Until Compose has
 * filled the array, they return null or an empty list.
 */
using System.ComponentModel.Composition.Hosting;
using System.ComponentModel.Composition.Primitives;
using System.ComponentModel.Composition;
using System.Reflection;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using TwinCAT.Ads.Server;
using TwinCAT.Ams;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System;

namespace TwinCAT.Ads
{

    /// <summary>
    /// Implements a safe directory catalog that filters assemlies for MEF
    /// </summary>
    class SafeDirectoryCatalog : ComposablePartCatalog // system.composition.dll
    {
        /// <summary>
        /// Holds only the assembly catalogs that passed the filter in the constructor; Parts reads
        /// straight from it.
        /// </summary>
        private readonly AggregateCatalog _catalog;

        public SafeDirectoryCatalog(String directory, ILogger logger)
        {
            // assemlies to filter
            IEnumerable<string> Files =
                Directory.EnumerateFiles(directory, "*.dll", SearchOption.TopDirectoryOnly);


            _catalog = new AggregateCatalog();  // system.compoistion.dll
            foreach (string file in Files)
            {
                // Each file is tried on its own, so a native DLL or one with unresolvable types is
                // skipped silently and the scan goes on. Exception types not caught below
                // propagate out of the constructor.
                try
                {
                    var assemblycatalog =
                        new AssemblyCatalog(file); // system.compoistion.dll

                    // Listing Parts forces part discovery inside the try, so load failures are
                    // caught here. An assembly exporting nothing is dropped rather than added as
                    // an empty catalog.
                    if (assemblycatalog.Parts.ToList().Count > 0)
                    {
                        _catalog.Catalogs.Add(assemblycatalog);

                        // The logger is optional; without this check a null logger would throw and
                        // abort the scan for the remaining files.
                        if (logger != null)
                        {
                            if (logger.IsEnabled(LogLevel.Debug))
                            {
                                logger.LogDebug("Adding '{File}' to catalog", file);
                            }
                        }
                    }
                }
                catch (ReflectionTypeLoadException)
                {
                }
                catch (TypeLoadException)
                {
                }
                catch (BadImageFormatException)
                {
                }
                catch (FileLoadException)
                {
                }
            }
        }

        public override IQueryable<ComposablePartDefinition> Parts
        {
            get { return _catalog.Parts; }
        }
    }
    /// <summary>
    /// Implements teh MEF composition host container
    /// </summary>
    public class AmsServerComposition
    {
        private IConfiguration _configuration;
        private ILoggerFactory _loggerFactory;
        private ILogger<AmsServerComposition> _logger;
        /// <summary>
        /// Null until Compose assigns it; once set, later Compose calls do nothing.
        /// </summary>
        private CompositionContainer _container;
        /// <summary>
        /// Filled by MEF through the AmsServerFactories setter during ComposeParts; it stays null
        /// if composition never ran or failed before that.
        /// </summary>
        private Lazy<IAmsServerFactory, IDictionary<string, object>>[] _serverFactories;
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="configuration"></param>
        /// <param name="factory"></param>
        public AmsServerComposition(IConfiguration configuration, ILoggerFactory factory)
        {
            this._configuration = configuration;
            this._loggerFactory = factory;
            // A null factory yields a null logger, which is why every log call in this class uses
            // the null-conditional operator.
            this._logger = this._loggerFactory?.CreateLogger<AmsServerComposition>();
        }
        /// <summary>
        /// Performs MEF composition
        /// 
        /// Used for to adapter plugins (named pipe and Ethernet) of the server
        /// </summary>
        internal void Compose()
        {
            try
            {
                // Makes Compose run once. If ComposeParts throws after the container is assigned,
                // the container stays set and a later call does not retry.
                if (this._container == null)
                {
                    var catalog = new AggregateCatalog(); // system.composition.dll
                    
                    // Load all plgin DLL from the directory
                    // of the executable file and compose
                    string folderpath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                    _logger?.LogDebug("Composing '{Directory}' for AmsServer", folderpath);
                    catalog.Catalogs.Add(new SafeDirectoryCatalog(folderpath, _logger));

                    _container = new CompositionContainer(catalog);
                    _logger?.LogDebug("compose parts ...");
                    // Satisfies this object's own imports, which is the step that invokes the
                    // AmsServerFactories setter.
                    System.ComponentModel.Composition.AttributedModelServices.ComposeParts(this._container, this);
                    _logger?.LogDebug("'{Directory}' for AmsServer composed!", folderpath);
                }
            }
            catch (Exception ex )
            {
                // Failures are logged and swallowed, so callers only notice them as a null factory
                // or an empty name list.
                _logger?.LogError(ex, "AmsServerComposition.Compose failed!");
            }
        }


        /// <summary>
        /// Lazy imports with metadata let this class inspect each export's metadata without
        /// instantiating the factory behind it.
        /// </summary>
        [ImportMany]
        public Lazy<IAmsServerFactory, IDictionary<string, object>>[] AmsServerFactories
        {
            get { return _serverFactories; }
            set
            {
                _serverFactories = value;

                if (this._serverFactories != null)
                {
                    _logger?.LogDebug("{Count} IAmsServerFactories found:", this._serverFactories.Length);
                    foreach (var _serverFactory in this._serverFactories)
                    {
                        var metdata = _serverFactory.Metadata;
                        // Only exports that carry "AmsServer" metadata are logged by name; the
                        // count above includes all of them.
                        if (metdata.TryGetValue("AmsServer", out var serverName))
                        {
                            var name = (string)serverName;
                            _logger?.LogDebug("IAmsServerFactory Implementation: {Name}", name);
                        }
                    }
                }
            }
        }
        /// <summary>Gets a server factory from the composition</summary>
        /// <param name="channelProtocol">Specifies the communication channel</param>
        /// <returns>The server factory for the channel, or null if none is found</returns>
        public IAmsServerFactory GetServerFactory(ChannelProtocol channelProtocol)
        {
            // None is rejected up front, before any factory is checked.
            if (channelProtocol == ChannelProtocol.None)
            {
                throw new ArgumentException($"{nameof(ChannelProtocol)} not specified!", nameof(channelProtocol));
            }

            if (this._serverFactories != null)
            {
                var classifier = StringComparer.OrdinalIgnoreCase;
                // The first factory whose "AmsChannelProtocol" metadata equals the requested protocol
                // wins; later matches are ignored, so plugin order decides between duplicates.
                foreach (var serverFactony in this._serverFactories)
                {
                    var metdata = serverFactony.Metadata;
                    if (metdata.TryGetValue(
                            "AmsChannelProtocol",
                            out var serverProtocol))
                    {
                        // The metadata value is unboxed to ChannelProtocol, so an export whose
                        // protocol metadata has an incompatible type throws InvalidCastException
                        // here.
                        var acceptedProtocol = (ChannelProtocol)serverProtocol;
                        if (channelProtocol == acceptedProtocol)
                        {
                            try
                            {
                                // Reading Value creates the factory on first access, and the Lazy
                                // returns that same instance on later calls.
                                return serverFactony.Value;
                            }
                            catch (Exception)
                            {
                                var ifType = typeof(IAmsServer);
                                var assembly = ifType.Assembly;
                                // A bare throw rethrows the creation failure with its original
                                // stack trace.
                                throw;
                            }
                        }
                    }
                }
            }

            // Reached when composition has not filled the array or no export declares the
            // requested protocol.
            return null;
        }

        /// <summary>List of AMS Server Implementations in composition</summary>
        public IList<string> AmsServerImplementationNames
        {
            get
            {
                // A fresh list is built on every read, so the returned snapshot does not follow
                // later changes. Exports without "AmsServer" metadata are left out, so it can be
                // shorter than the factory array.
                var serverList = new List<string>();
                if (_serverFactories != null)
                {
                    foreach (var _serverFactory in _serverFactories)
                    {
                        var metdata = _serverFactory.Metadata;
                        object serverName = null;
                        if (metdata.TryGetValue("AmsServer", out serverName))
                        {
                            var name = (string)serverName;
                            serverList.Add(name);
                        }
                    }
                }

                return serverList.AsReadOnly();
            }
        }

    }
}
