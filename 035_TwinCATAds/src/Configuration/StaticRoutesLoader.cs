/*
 * Finds and parses the static route configuration, plus any trusted and untrusted route files,
 * into RouterConfig objects. The logger-factory entry picks a base folder: the application path
 * when StaticRoutes.xml exists there, otherwise the Target folder under the TWINCAT3DIR
 * environment variable. The path overload then loads StaticRoutes.xml and sets the local NetId
 * from it when that NetId is not empty. Only after that does it load each *.xml file in Routes and
 * in Routes/Untrusted. RemoteConnections keeps the static result in a shared field on first
 * access.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using System.Xml.Serialization;
using AmsNetId = TwinCAT.Ads.AmsNetId;
using Microsoft.Extensions.Logging;

namespace TwinCAT.Ads.Configuration
{
    internal static class StaticRoutesLoader
    {
        /// <summary>
        /// Stays null while no configuration is found, so every RemoteConnections read tries the
        /// load again.
        /// </summary>
        private static RouterConfig _config;

        internal static RouterConfig RemoteConnections
        {
            get
            {
                if (_config == null)
                {
                    // No logger factory is passed, so nothing is logged here, and the trusted and
                    // untrusted arrays are thrown away.
                    LoadRoutesConfig(null, out _config, out var _1, out var _2);
                }
                return _config;
            }
        }

        internal static bool LoadRoutesConfig(ILoggerFactory loggerFactory, [NotNullWhen(true)] out RouterConfig staticRoutes, [NotNullWhen(true)] out RouterConfig[] trustedRoutes, [NotNullWhen(true)] out RouterConfig[] untrustedRoutes)
        {
            var logger = loggerFactory?.CreateLogger(nameof(StaticRoutesLoader));
            var _defaultConfigPath = AdsModule.ApplicationPath;
            var routesFile = Path.Combine(AdsModule.ApplicationPath, "StaticRoutes.xml");
            // If TWINCAT3DIR is unset, routesFile keeps the application path, the File.Exists
            // check below fails, and the method returns false.
            if (!File.Exists(routesFile))
            {
                var twinCATInstallDir = Environment.GetEnvironmentVariable("TWINCAT3DIR");
                if (twinCATInstallDir != null)
                {
                    routesFile = Path.Combine(twinCATInstallDir, "Target", "StaticRoutes.xml");
                    _defaultConfigPath = Path.Combine(twinCATInstallDir, "Target");
                }
            }
            // The out values must be set before the short-circuit, so a missing file returns false
            // with all three null.
            staticRoutes = null;
            trustedRoutes = null;
            untrustedRoutes = null;
            return File.Exists(routesFile) && LoadRoutesConfig(_defaultConfigPath, logger, out staticRoutes, out trustedRoutes, out untrustedRoutes);
        }

        internal static bool LoadRoutesConfig(string path, ILogger logger, [NotNullWhen(true)] out RouterConfig staticRoutes, [NotNullWhen(true)] out RouterConfig[] trustedRoutes, [NotNullWhen(true)] out RouterConfig[] untrustedRoutes)
        {
            // The same file name is rebuilt from the base folder, so the caller passes a folder
            // and not a file.
            var routesFile = Path.Combine(path, "StaticRoutes.xml");
            var trustedDir = Path.Combine(path, "Routes");
            IEnumerable<string> trustedRoutesFiles = Array.Empty<string>();
            if (Directory.Exists(trustedDir))
            {
                trustedRoutesFiles = Directory.EnumerateFiles(trustedDir, "*.xml", SearchOption.TopDirectoryOnly);
            }
            var untrustedDir = Path.Combine(trustedDir, "Untrusted");
            IEnumerable<string> untrustedRoutesFiles = Array.Empty<string>();
            if (Directory.Exists(untrustedDir))
            {
                untrustedRoutesFiles = Directory.EnumerateFiles(untrustedDir, "*.xml", SearchOption.TopDirectoryOnly);
            }
            staticRoutes = null;
            var routesFilesList = new List<string>();
            if (File.Exists(routesFile))
            {
                staticRoutes = LoadRoutesConfig(logger, routesFile);
                if (staticRoutes?.NetId != null && !staticRoutes.NetId.IsEmpty)
                {
                    logger?.LogInformation("Setting LocalNetId to {NetId}", staticRoutes.NetId);
                    // This changes the process-wide local NetId before any trusted or untrusted
                    // file is read.
                    AmsNetId.SetLocalNetId(staticRoutes?.NetId, true);
                }
            }
            // Without StaticRoutes.xml, the Routes folders are skipped even if they exist.
            if (staticRoutes == null)
            {
                trustedRoutes = null;
                untrustedRoutes = null;
                return false;
            }
            routesFilesList.AddRange(trustedRoutesFiles);
            // Both file sequences are lists before sizing, so the array lengths match the loops.
            // For example, Routes holding a.xml and b.xml and Untrusted holding c.xml gives arrays
            // of lengths 2 and 1.
            var untrustedRoutesFilesList = untrustedRoutesFiles.ToList();
            trustedRoutes = new RouterConfig[routesFilesList.Count];
            untrustedRoutes = new RouterConfig[untrustedRoutesFilesList.Count];
            for (var i = 0; i < routesFilesList.Count; i++)
            {
                trustedRoutes[i] = LoadRoutesConfig(logger, routesFilesList[i]);
            }
            for (var i = 0; i < untrustedRoutesFilesList.Count; i++)
            {
                untrustedRoutes[i] = LoadRoutesConfig(logger, untrustedRoutesFilesList[i]);
            }
            return staticRoutes != null;
        }

        internal static RouterConfig LoadRoutesConfig(ILogger logger, string routesFile)
        {
            logger?.LogInformation("Loading '{File}'", routesFile);
            // A missing or malformed file makes XDocument.Load throw, and the exception is not
            // caught here.
            var xDoc = XDocument.Load(routesFile);
            return new RouterConfig(xDoc);
        }
    }
}
