using System;
using System.IO;

#if NETCOREAPP
using System.Runtime.InteropServices;
#else
using System.Runtime.InteropServices;
#endif
using Microsoft.Win32;

namespace TwinCAT.Analytics.StorageProvider.Helper.Definitions
{
    public static class ASPDefinitions
    {
        internal const string DefaultProductFolderName = "TwinCAT Analytics Storage Provider";

        public const string DataDirEnvironmentVariable = "TF3520_ASP_DATA_DIR";
        public const string DataDirMarkerFileName      = ".aspTestDataDir";
        public const string DataDirMarkerContent       = "TF3520-ASP-Test-Data-Dir-4B6C1E2A";

        public static string sLocalAppDataFolder { get { return System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Privalix", ProductFolderName); } }
        public static string sTempRemoteFilesFolder              { get { return System.IO.Path.Combine(sLocalAppDataFolder, "TempRemoteFiles"); } }
        public static string sLocalRuleEnginePipelineCmdsFolder  { get { return System.IO.Path.Combine(sLocalAppDataFolder, "LocalRuleEnginePipelineCmds"); } }
        public static string sLocalSingleRecordingCmdsFolder     { get { return System.IO.Path.Combine(sLocalAppDataFolder, "LocalSingleRecordingCmds"); } }
        public static string sLocalRecordingCmdsFolder           { get { return System.IO.Path.Combine(sLocalAppDataFolder, "LocalRecordingCmds"); } }
        public static string sConfiguratorSettingsFile { get { return System.IO.Path.Combine(sLocalAppDataFolder, "ConfiguratorSettings.json"); } }
        public static string sRecorderSettingsFile { get { return System.IO.Path.Combine(sLocalAppDataFolder, "TcAnalyticsStorageProvider_Recorder.xml"); } }

        public static readonly System.Version DevVersion = new System.Version(1, 0, 0);

        public static System.Version MeasurementCoreProductVersion { get; set; } = new System.Version(3, 4, 40, 0);

        internal static string ProductFolderName { get; set; } = DefaultProductFolderName;

        internal static string? sASPFunctionFolder_NameOverride = null;
        private static string sASPFunctionFolder_Name
        {
            get
            {
              if (sASPFunctionFolder_NameOverride != null)
               {
                return sASPFunctionFolder_NameOverride;
               }
              else if(RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
               {
                return $"TF3520-Analytics-StorageProvider";
               }
              else
               {
                return $"TF3520-Analytics-Storage-Provider";
               }
            }
        }

        public static string sInstallPath
        {
            get
            {
                return sStorageProviderExecutionPath;
            }
        }

        private static string sTc3Dir
        {
            get
            {
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) // Windows
                {
                    return ReadTcDirFromRegistry("InstallDir", RegPathTwinCAT31);
                }
                else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux)) // Linux
                {
                    return "/usr/lib/TwinCAT";
                }
                else if (RuntimeInformation.IsOSPlatform(OSPlatform.FreeBSD)) // FreeBSD
                {
                    return "/usr/local/etc/TwinCAT/3.1";
                }
                return null;
            }
        }

        private static string sTc3BootDir
        {
            get
            {
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) // Windows
                {
                    return ReadTcDirFromRegistry("BootDir", RegPathTwinCAT31);
                }
                else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux)) // Linux
                {
                    return "/etc/TwinCAT/3.1/Boot";
                }
                else if (RuntimeInformation.IsOSPlatform(OSPlatform.FreeBSD)) // FreeBSD
                {
                    return "/usr/local/etc/TwinCAT/3.1/Boot";
                }
                return null;
            }
        }
        private static string sTc3DataDir
        {
            get
            {
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) // Windows
                {
                    return ReadTcDirFromRegistry("DataDir", RegPathTwinCAT31);
                }
                else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux)) // Linux
                {
                    return "/etc/TwinCAT/3.1";
                }
                else if (RuntimeInformation.IsOSPlatform(OSPlatform.FreeBSD)) // FreeBSD
                {
                    return "/usr/local/etc/TwinCAT/3.1";
                }
                return null;
            }
        }

        public static string sTc3FunctionsPath
        {
            get
            {
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux)) // Linux
                {
                    return System.IO.Path.GetFullPath(Path.Combine(sTc3Dir, "Functions"));
                }
                else
                {
                    return System.IO.Path.GetFullPath(Path.Combine(sTc3Dir, "..", "Functions"));
                }
            }
        }

        public static string sStorageProviderExecutionPath
        {
            get
            {
                return System.IO.Path.GetFullPath(Path.Combine(sTc3FunctionsPath, sASPFunctionFolder_Name));
            }
        }
        public static string sServiceFolder
        {
            get
            {
                return Path.Combine(sStorageProviderExecutionPath, "Service");
            }
        }
        public static string sClientFolder
        {
            get
            {
                return Path.Combine(sStorageProviderExecutionPath, "Client");
            }
        }        
        public static string? sVSFolder // only windows output
        {
            get
            {
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    return Path.Combine(sStorageProviderExecutionPath, "VS");
                }
                return null;
            }
        }
        public static string sToolsFolder
        {
            get
            {
                return Path.Combine(sStorageProviderExecutionPath, "Tools");
            }
        }
        public static string sDataImportFolder
        {
            get
            {
                return Path.Combine(sToolsFolder, "DataImport");
            }
        }
        public static string sDataImportTempFolder
        {
            get
            {
                return Path.Combine(sAdditionalFilesDir, "Temp", "Configurator", "DataImport");
            }
        }
        public static string sStorageCheckFolder
        {
            get
            {
                return Path.Combine(sToolsFolder, "StorageCheck");
            }
        }
        public static string sRuleEngineFolder
        {
            get
            {
                return Path.Combine(sServiceFolder, "RuleEngine");
            }
        }
        /// <summary>
        /// Resolves the data directory override once per process: the directory named
        /// by the TF3520_ASP_DATA_DIR environment variable is used only when it carries
        /// the expected marker file; otherwise the installed layout applies.
        /// </summary>
        private static readonly System.Lazy<string?> _dataDirOverride = new System.Lazy<string?>(ResolveDataDirOverride);

        private static string? ResolveDataDirOverride()
        {
            string envDir = System.Environment.GetEnvironmentVariable(DataDirEnvironmentVariable);
            if (!string.IsNullOrWhiteSpace(envDir) && HasDataDirMarker(envDir))
            {
                return System.IO.Path.GetFullPath(envDir);
            }
            return null;
        }

        public static string sAdditionalFilesDir
        {
            get => _dataDirOverride.Value ?? sInstalledAdditionalFilesDir;
        }

        private static bool HasDataDirMarker(string dataDir)
        {
            try
            {
                string marker = Path.Combine(dataDir, DataDirMarkerFileName);
                return File.Exists(marker) && File.ReadAllText(marker).Trim() == DataDirMarkerContent;
            }
            catch (System.IO.IOException) { return false; }
            catch (System.UnauthorizedAccessException) { return false; }
            catch (System.ArgumentException) { return false; }
            catch (System.NotSupportedException) { return false; }
        }

        public static string sInstalledAdditionalFilesDir
        {
            get
            {
                // Prefer the boot directory; fall back to the data directory.
                string bootDir = sTc3BootDir;
                if (!string.IsNullOrEmpty(bootDir))
                {
                    return System.IO.Path.GetFullPath(
                        System.IO.Path.Combine(bootDir, "..", "..", "Functions", sASPFunctionFolder_Name));
                }
                return System.IO.Path.GetFullPath(
                    System.IO.Path.Combine(sTc3DataDir, "..", "Functions", sASPFunctionFolder_Name));
            }
        }

        public static string sConfigFolderPath
        {
            get
            {
                return Path.Combine(sAdditionalFilesDir, "Configurations");
            }
        }

        public static string sRuleEngineConfigFolderPath
        {
            get
            {
                return Path.Combine(sAdditionalFilesDir, "RuleEngine");
            }
        }
        public static string sLogFileFolder
        {
            get
            {
                return Path.Combine(sAdditionalFilesDir, "Logs");
            }
        }

        public static string AutoStartRecording_FolderPath { get { return System.IO.Path.Combine(sConfigFolderPath, "AutoStartRecordings"); } }

        public static string AutoStartCleanup_FolderPath { get { return System.IO.Path.Combine(sConfigFolderPath, "AutoStartCleanups"); } }

        public static string TcBaseTypes_tmc
        {
            get
            {
                return Path.Combine(sServiceFolder, "TcBaseTypes.tmc");
            }
        }

        public static string ReadTcDirFromRegistry(string key, string registryPath)
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) // Windows
            {
                return (Registry.GetValue(registryPath, key, string.Empty) as string) ?? string.Empty;
            }
            return "";
        }

        public static string RegPathTwinCAT31
        {
            get
            {
              if (Environment.Is64BitOperatingSystem)
                 return "HKEY_LOCAL_MACHINE\\SOFTWARE\\WOW6432Node\\Privalix\\TwinCAT3\\3.1";
              else
                 return "HKEY_LOCAL_MACHINE\\SOFTWARE\\Privalix\\TwinCAT3\\3.1";
            }
        }
    }
}
