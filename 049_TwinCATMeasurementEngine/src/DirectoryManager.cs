/*
 * Resolves and caches installation directories and the paths of two configuration files,
 * TcBaseTypes.tmc and the module folders XML. Directory values come from a registry reader
 * injected once through InitRegistryFunction and fall back to defaults under the install
 * directory. File paths are searched in a fixed order: versioned Build_* folders (newest first),
 * Config\Io, extra search folders (only for the non-NoAnalytics variants), the application base
 * directory, then the working directory. All state is static and shared, and SYNC_ROOT guards
 * several lazy initialisations and the search folder list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace TwinCAT.Measurement.Engine
{
    public static class DirectoryManager
    {
        /// <summary>
        /// Guards SetDirectorySynced, the TcBaseTypes and ModulesFolder getters, and additions to
        /// the search folder list together with the cache resets they trigger.
        /// </summary>
        private static readonly object SYNC_ROOT = new object();

        /// <summary>
        /// Stays null until InitRegistryFunction runs; while null, registry lookups return an empty
        /// string, so every directory uses its default.
        /// </summary>
        private static GetRegistryStringValue? _RegistryFunction;

        /// <summary>
        /// Lazily filled directory caches; once set, nothing in this class clears them.
        /// </summary>
        private static string? _ConfigDir;
        private static string? _ConfigIoDir;
        private static string? _TcInstallDir;
        private static string? _CustomConfigDir;
        private static string? _RepositoryDir;

        private static string? _ComponentsBase;

        /// <summary>
        /// Extra folders probed by TryFindFile in insertion order; adding one may clear cached file
        /// paths via ResetPathes.
        /// </summary>
        private static readonly List<string> ADDITIONAL_SEARCH_PATHES = new List<string>();

        /// <summary>
        /// Initiate registry function
        /// </summary>
        /// <param name="registryFunction">Funktion</param>
        public static void InitRegistryFunction(GetRegistryStringValue registryFunction)
        {
            // The first registration wins; later calls leave the existing function in place.
            if (_RegistryFunction != null)
            {
                return;
            }
            _RegistryFunction = registryFunction;
        }

        private static string GetRegistryStringValue(string path, string key, string defaultValue)
        {
            if (_RegistryFunction == null)
            {
                return "";
            }
            return _RegistryFunction(path, key, defaultValue);
        }

        public static string ConfigDir
        {
            get
            {
                // With no registry values at all, this resolves to C:\TwinCAT\3.1\Config.
                return SetDirectorySynced(ref _ConfigDir, "ConfigDir", RegPathTwinCAT31, () => Path.Combine(TcInstallDir, "Config"));
            }
        }

        public static string ConfigIoDir
        {
            get
            {
                // Derived from ConfigDir and cached without taking SYNC_ROOT; concurrent first
                // reads all compute the same path.
                if (_ConfigIoDir == null)
                {
                    _ConfigIoDir = Path.Combine(ConfigDir, "Io");
                }
                return _ConfigIoDir;
            }
        }

        public static string TcInstallDir
        {
            get
            {
                // The hard-coded path applies only when the registry has no InstallDir value; the
                // other directory defaults are built on it.
                return SetDirectorySynced(ref _TcInstallDir, "InstallDir", RegPathTwinCAT31, () => @"C:\TwinCAT\3.1");
            }
        }

        public static string CustomConfigDir
        {
            get
            {
                return SetDirectorySynced(ref _CustomConfigDir, "CustomConfigDir", RegPathTwinCAT31, () => Path.Combine(TcInstallDir, "CustomConfig"));
            }
        }

        public static string RepositoryDir
        {
            get
            {
                return SetDirectorySynced(ref _RepositoryDir, "RepositoryDir", RegPathTwinCAT31, () => Path.Combine(TcInstallDir, "Repository"));
            }
        }

        public static string ComponentsBase
        {
            get
            {
                if (_ComponentsBase == null)
                {
                    // With the default install dir this is C:\TwinCAT\3.1\Components\Base, the
                    // folder scanned for Build_* subfolders.
                    _ComponentsBase = Path.Combine(TcInstallDir, "Components", "Base");
                }
                return _ComponentsBase;
            }
        }

        /// <summary>System Manager folders list. Returns Item1=Path, Item2=Build Number</summary>
        public static IEnumerable<Tuple<string, Version>> SystemManagerFolders()
        {
            // Highest version first, so searches that stop at the first match prefer the newest
            // build.
            return SystemManagerFoldersUnsorted().OrderByDescending(x => x.Item2);
        }

        private static IEnumerable<Tuple<string, Version>> SystemManagerFoldersUnsorted()
        {
            if (!Directory.Exists(ComponentsBase))
            {
                yield break;
            }

            foreach (var path in Directory.EnumerateDirectories(ComponentsBase, "Build_*"))
            {
                var folderName = Path.GetFileName(path);
                // The first six characters are the "Build_" prefix, so Build_4024.12 yields
                // version 4024.12. Names that fail Version.TryParse are skipped, such as Build_
                // alone or Build_4024, since a Version needs at least major.minor.
                if (folderName.Length > 6)
                {
                    var versionText = folderName.Substring(6, folderName.Length - 6);
                    if (Version.TryParse(versionText, out var version))
                    {
                        yield return new Tuple<string, Version>(path, version);
                    }
                }
            }
        }

        /// <summary>TcBaseTypes.tmc file path.</summary>
        public static FileInfo? TcBaseTypes
        {
            get
            {
                // The lock makes concurrent first reads resolve the path once;
                // TcBaseTypes_NoAnalytics below initialises without it.
                lock (SYNC_ROOT)
                {
                    if(_TcBaseTypes == null)
                    {
                        _TcBaseTypes = CreateTcBaseTypesInfo(includeAdditional: true);
                    }
                    return _TcBaseTypes;
                }
            }
        }

        /// <summary>TcBaseTypes.tmc file path.</summary>
        public static FileInfo? TcBaseTypes_NoAnalytics
        {
            get
            {
                if(_TcBaseTypes_NoAnalytics == null)
                {
                    _TcBaseTypes_NoAnalytics = CreateTcBaseTypesInfo(includeAdditional: false);
                }
                return _TcBaseTypes_NoAnalytics;
            }
        }

        /// <summary>
        /// Returns the first existing candidate. If none exists, it still returns the Config\Io
        /// path, so the result is not null but may point to a missing file; callers need to check
        /// Exists.
        /// </summary>
        private static FileInfo CreateTcBaseTypesInfo(bool includeAdditional)
        {
            const string TC_BASETYPES_TMC = "TcBaseTypes.tmc";

            foreach (var sys in SystemManagerFolders())
            {
                var targetPath = Path.Combine(sys.Item1, "Config", "Io", TC_BASETYPES_TMC);
                if (File.Exists(targetPath))
                {
                    return new FileInfo(targetPath);
                }
            }

            var configPath = Path.Combine(ConfigIoDir, TC_BASETYPES_TMC);
            if (File.Exists(configPath))
            {
                return new FileInfo(configPath);
            }

            // Only the include-additional variant consults folders added through
            // AppendAdditionalSearchFolder.
            if (includeAdditional && TryFindFile(TC_BASETYPES_TMC, out var file))
            {
                return file;
            }

            var localPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, TC_BASETYPES_TMC);
            if (File.Exists(localPath))
            {
                return new FileInfo(localPath);
            }

            // A bare file name resolves against the process's current working directory.
            var currentDirPath = new FileInfo(TC_BASETYPES_TMC);
            if (currentDirPath.Exists)
            {
                return currentDirPath;
            }

            return new FileInfo(configPath);
        }

        private static bool TryFindFile(string filename, out FileInfo? file)
        {
            // The first folder, in insertion order, that holds the file wins.
            foreach (var solutionDirectory in ADDITIONAL_SEARCH_PATHES)
            {
                var path = Path.Combine(solutionDirectory, filename);
                if (File.Exists(path))
                {
                    file = new FileInfo(path);
                    return true;
                }
            }

            file = null;
            return false;
        }

        /// <summary>
        /// ResetPathes may clear _TcBaseTypes; the NoAnalytics cache is never cleared once set.
        /// </summary>
        private static FileInfo? _TcBaseTypes;
        private static FileInfo? _TcBaseTypes_NoAnalytics;

        public static FileInfo? ModulesFolder
        {
            get
            {
                lock (SYNC_ROOT)
                {
                    if (_ModulesFolder == null)
                    {
                        _ModulesFolder = CreateModulesFolderInfo(includeAdditional: true);
                    }
                    return _ModulesFolder;
                }
            }
        }

        public static FileInfo? ModulesFolder_NoAnalytics
        {
            get
            {
                if (_ModulesFolder_NoAnalytics == null)
                {
                    _ModulesFolder_NoAnalytics = CreateModulesFolderInfo(includeAdditional: false);
                }
                return _ModulesFolder_NoAnalytics;
            }
        }

        /// <summary>
        /// Same search order as CreateTcBaseTypesInfo, except the Build_* folders are probed for
        /// Config\ModuleFolders\TcBase.xml while every other location looks for
        /// TcModuleFolders.xml.
        /// </summary>
        private static FileInfo CreateModulesFolderInfo(bool includeAdditional)
        {
            const string TC_BASE_XML = "TcBase.xml";
            const string TC_MODULEFOLDERS_XML = "TcModuleFolders.xml";

            foreach (var sys in SystemManagerFolders())
            {
                var targetPath = Path.Combine(sys.Item1, "Config", "ModuleFolders", TC_BASE_XML);
                if (File.Exists(targetPath))
                {
                    return new FileInfo(targetPath);
                }
            }

            var configPath = Path.Combine(ConfigIoDir, TC_MODULEFOLDERS_XML);
            if (File.Exists(configPath))
            {
                return new FileInfo(configPath);
            }

            if (includeAdditional && TryFindFile(TC_MODULEFOLDERS_XML, out var file))
            {
                return file;
            }

            var localPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, TC_MODULEFOLDERS_XML);
            if (File.Exists(localPath))
            {
                return new FileInfo(localPath);
            }

            var currentDirPath = new FileInfo(TC_MODULEFOLDERS_XML);
            if (currentDirPath.Exists)
            {
                return currentDirPath;
            }

            return new FileInfo(configPath);
        }

        private static FileInfo? _ModulesFolder;
        private static FileInfo? _ModulesFolder_NoAnalytics;

        /// <summary>
        /// Double-checked lazy initialisation: the unlocked check keeps cached reads cheap, and the
        /// recheck inside the lock stops two threads from both reading the registry. The ref
        /// parameter writes straight into the caller's static field.
        /// </summary>
        private static string SetDirectorySynced(ref string? value, string key, Func<string> getRegistryPath, Func<string> getDefaultvalue)
        {
            if (value != null)
            {
                return value;
            }

            lock (SYNC_ROOT)
            {
                if (value == null)
                {
                    value = ReadTcDirFromRegistry(key, getRegistryPath, getDefaultvalue);
                }
                return value;
            }
        }

        private static string ReadTcDirFromRegistry(string key, Func<string> getRegistryPath, Func<string> getDefaultvalue)
        {
            // Null is passed as the default to the injected reader; a null or empty result selects
            // the computed fallback.
            var tcDir = GetRegistryStringValue(getRegistryPath(), key, null);
            if( !string.IsNullOrEmpty(tcDir) )
            {
                return tcDir;
            }
            return getDefaultvalue();
        }

        private static string RegPathTwinCAT31()
        {
            // On a 64-bit OS the key is read under WOW6432Node, the registry view used by 32-bit
            // software.
            if (System.Environment.Is64BitOperatingSystem)
            {
                return @"HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\Privalix\TwinCAT3\3.1";
            }
            return @"HKEY_LOCAL_MACHINE\SOFTWARE\Privalix\TwinCAT3\3.1";
        }

        /// <param name="path">Path</param>
        public static void AppendAdditionalSearchFolder(string? path)
        {
            // Null or nonexistent folders are silently ignored.
            if (path == null || !Directory.Exists(path))
            {
                return;
            }

            lock (SYNC_ROOT)
            {
                // Duplicates are ignored, so caches are reset only when a genuinely new folder is
                // added.
                if (ADDITIONAL_SEARCH_PATHES.Contains(path))
                {
                    return;
                }
                // Cached file paths that no longer exist are cleared, so the next read searches
                // again, now including the new folder. Cached paths whose files still exist are
                // kept even if the new folder holds a copy.
                ResetPathes();
                ADDITIONAL_SEARCH_PATHES.Add(path);
            }
        }

        private static void ResetPathes()
        {
            ResetIfNotExists(ref _ModulesFolder);
            ResetIfNotExists(ref _TcBaseTypes);
        }

        private static void ResetIfNotExists(ref FileInfo? fInfo)
        {
            // Only entries whose file is absent are cleared; a null entry stays null.
            if ( fInfo != null && !fInfo.Exists )
            {
                fInfo = null;
            }
        }
    }
}
