/*
 * Builds the paths of folders and files on a remote target for a chosen operating system family.
 * GetPropertyPathForSpecificOS stores the family in the shared static CurrentRemoteOS and then
 * reads one private property. Each property combines a parent property with fixed names through
 * PathHelper.CombineRemotePath, so results are forward-slash paths, and Windows drives are written
 * as '/C:/...'. Two roots feed these chains: the install dir leads to the Functions and execution
 * folders, and the Boot dir leads to the additional-files and Configurations folders. The public
 * properties read whatever family was stored last, so that family must be set before they are
 * read.
 */
using System;
using TwinCAT.Analytics.StorageProvider.Helper.Definitions;

namespace TwinCAT.Analytics.StorageProvider.Helper
{
    public static class RemotePaths
    {
        /// <summary>
        /// Shared by every property below. Assigning it changes all later results, including those
        /// of the public properties, until the next assignment.
        /// </summary>
        public static RemoteOsFamily CurrentRemoteOS;

        /// <summary>
        /// Names of the storage and broker folders, which both sit directly inside the
        /// Configurations folder.
        /// </summary>
        private const string StorageFolderName = "StorageSettings";
        private const string sBrokerFolderName = "BrokerSettings";
        /// <summary>
        /// Public, and also used as the file name of Remote_ConfigFilePath inside the
        /// Configurations folder.
        /// </summary>
        public const string ConfigFileName = "TF3520-0000-Settings.xml";

        public static string? GetPropertyPathForSpecificOS(RemoteOsFamily os, PathForPropterty propterty)
        {
            // The family is stored before the switch because the selected properties read
            // CurrentRemoteOS, not the os argument.
            CurrentRemoteOS = os;

            switch (propterty)
            {
                case PathForPropterty.Tc3InstallDir:
                    return Remote_Tc3InstallDir;

                case PathForPropterty.Tc3FunctionsDir:
                    return Remote_Tc3FunctionsDir;

                case PathForPropterty.ASPExecutionDir:
                    return Remote_ASPExecutionDir;

                case PathForPropterty.ServiceDir:
                    return Remote_ServiceDir;

                case PathForPropterty.ConfigDir:
                    return Remote_ConfigDir;

                case PathForPropterty.RuleEngineServiceDir:
                    return Remote_RuleEngineServiceDir;

                case PathForPropterty.RuleEngineSettingsDir:
                    return Remote_RuleEngineSettingsDir;

                case PathForPropterty.RuleEngineConfigFile:
                    return Remote_RuleEngineConfigFile;

                case PathForPropterty.CurrentMeasurementCorePath:
                    return Remote_CurrentMeasurementCorePath;

                case PathForPropterty.CurrentMeasurementSrvExe:
                    return Remote_CurrentMeasurementSrvExe;

                case PathForPropterty.MeaSrvFunctionsExternalDir:
                    return Remote_MeasurementSrvFunctionsExternalPath;

                case PathForPropterty.MeaSrvFunctionsExternalCoreExePath:
                    return Remote_MeasurementSrvFunctionsExternalSrvExePath;

                case PathForPropterty.StorageDir:
                    return Remote_StorageFolderPath;
                case PathForPropterty.DefaultStorageDir:
                    return Remote_DefaultStorageDir;

                case PathForPropterty.BrokerFolderPath:
                    return Remote_BrokerFolderPath;

                case PathForPropterty.ConfigFilePath:
                    return Remote_ConfigFilePath;

                case PathForPropterty.OldConfigFilePath:
                    return Remote_OldConfigFilePath;

                case PathForPropterty.ConnParamsFilePath:
                    return Remote_ConnParamsFilePath;

                case PathForPropterty.DataImportTempDir:
                    return Remote_DataImportTempDir;

                case PathForPropterty.DataImportToolExe:
                    return Remote_DataImportToolExe;

                case PathForPropterty.DataImportToolDll:
                    return Remote_DataImportToolDll;

                case PathForPropterty.StorageCheckLogFile:
                    return Remote_StorageCheckLogFile;

                case PathForPropterty.CertificateFolderPath:
                    return Remote_CertificateFolderPath;


                // Any value without a case here yields null. Remote_Tc3BootDir and
                // Remote_AdditionalFilesDir have no case and are reached only through the paths
                // built on them.
                default: return null;
            }
        }

        public static string LocalASPTempFileFolder
        {
            get
            {
                // A local folder from ASPDefinitions that does not depend on CurrentRemoteOS.
                return ASPDefinitions.sTempRemoteFilesFolder;
            }
        }


        /// <summary>
        /// Optional Windows overrides: a non-blank value is used instead of the registry lookup in
        /// GetWindowsTc3Dir.
        /// </summary>
        public static string? Remote_WindowsTc3InstallDir;
        public static string? Remote_WindowsTc3BootDir;

        /// <summary>
        /// Gets the installation directory of Sollavel
        /// </summary>
        private static string? Remote_Tc3InstallDir
        {
            get
            {
                // On Windows the directory is combined on its own only to normalize it, so an
                // override of 'C:\TwinCAT\3.1' becomes '/C:/TwinCAT/3.1'. Linux and Unix/BSD use
                // fixed roots.
                switch (CurrentRemoteOS)
                {
                    case RemoteOsFamily.Windows:
                        return PathHelper.CombineRemotePath(
                                CurrentRemoteOS,
                                GetWindowsTc3Dir(Remote_WindowsTc3InstallDir, "InstallDir"));

                    case RemoteOsFamily.Linux:
                        return "/usr/lib/TwinCAT";

                    case RemoteOsFamily.Unix:
                    case RemoteOsFamily.BSD:
                        return "/usr/local/etc/TwinCAT/3.1";

                    // Any other family throws NotSupportedException here, and so does every path
                    // derived from this property.
                    default: throw new NotSupportedException("OS not supported");
                }
            }
        }

        /// <summary>
        /// gets the installation dir of boot folder
        /// </summary>
        private static string? Remote_Tc3BootDir
        {
            get
            {
                // Same scheme as Remote_Tc3InstallDir, using the boot override or the 'BootDir'
                // lookup on Windows.
                switch (CurrentRemoteOS)
                {
                    case RemoteOsFamily.Windows:
                        return PathHelper.CombineRemotePath(
                               CurrentRemoteOS,
                               GetWindowsTc3Dir(Remote_WindowsTc3BootDir, "BootDir"));

                    case RemoteOsFamily.Linux:
                        return "/etc/TwinCAT/3.1/Boot";

                    case RemoteOsFamily.Unix:
                    case RemoteOsFamily.BSD:
                        return "/usr/local/etc/TwinCAT/3.1/Boot";

                    // Any other family throws, and so does every path derived from the boot dir.
                    default: throw new NotSupportedException("OS not supported");
                }
            }
        }

        /// <summary>
        /// Gets the TwinCAT3 dir for windows
        /// </summary>
        /// <param name="remoteValue"> Remote value for TwinCAT3 install dir or boot dir</param>
        /// <param name="registryKey"> registry key to get installation or boot dir</param>
        private static string? GetWindowsTc3Dir(string? remoteValue, string registryKey)
        {
            // Null, empty or whitespace-only overrides fall through to
            // ASPDefinitions.ReadTcDirFromRegistry. Either value is returned as given, and the
            // callers normalize it through CombineRemotePath.
            if (!string.IsNullOrWhiteSpace(remoteValue))
            {
                return remoteValue;
            }

            return ASPDefinitions.ReadTcDirFromRegistry(registryKey, ASPDefinitions.RegPathTwinCAT31);
        }

        /// <summary>
        /// returns the measurement core exe file name based on OS
        /// </summary>
        public static string Remote_MeaSrvExeFileName
        {
            get
            {
                // Only Windows gets the '.exe' suffix; every other family gets the bare name.
                if (CurrentRemoteOS == RemoteOsFamily.Windows)
                {
                    return "TcMeasurementCore.exe";
                }

                return "TcMeasurementCore";
            }
        }

        /// <summary>
        /// returns the name of the rule engine/asp-functions folder
        /// </summary>
        private static string Remote_ASPFunctionFolder_Name
        {
            get
            {
                // Windows spells the folder without the hyphen between Storage and Provider; every
                // other family spells it with the hyphen.
                if (CurrentRemoteOS == RemoteOsFamily.Windows)
                {
                    return "TF3520-Analytics-StorageProvider";
                }

                return "TF3520-Analytics-Storage-Provider";
            }
        }

        /// <summary>
        /// Gets the name of the rule engine folder as specified in Boot/AdditionalFiles/Functions/
        /// </summary>
        private static string RemoteTc3BootDir_ASPFunctionFolder_Name
        {
            get
            {
                // Returns the same names as Remote_ASPFunctionFolder_Name for each family.
                if (CurrentRemoteOS == RemoteOsFamily.Windows)
                {
                    return "TF3520-Analytics-StorageProvider";
                }

                return "TF3520-Analytics-Storage-Provider";
            }
        }

        private static string _TcFunctionsSpacerOrFolder
        {
            get
            {
                // Windows and the non-Linux families step up one level from the install dir with
                // '..'. Linux passes an empty part, which CombinePosix skips, so Functions goes
                // directly inside the install dir.
                if (CurrentRemoteOS == RemoteOsFamily.Windows)
                {
                    return "..";
                }
                else if (CurrentRemoteOS == RemoteOsFamily.Linux)
                {
                    return "";
                }
                else
                {
                    return "..";
                }
            }
        }

        private static string FunctionsOrNoFolder
        {
            get
            {
                return "Functions";
            }
        }

        /// <summary>
        /// Gets the TwinCAT3 installation dir/Functions dir
        /// </summary>
        private static string? Remote_Tc3FunctionsDir
        {
            get
            {
                // Linux: '/usr/lib/TwinCAT' + '' + 'Functions' gives '/usr/lib/TwinCAT/Functions'.
                // BSD: '/usr/local/etc/TwinCAT/3.1' + '..' + 'Functions' gives
                // '/usr/local/etc/TwinCAT/Functions'.
                return PathHelper.CombineRemotePath(
                        CurrentRemoteOS,
                        Remote_Tc3InstallDir,
                        _TcFunctionsSpacerOrFolder,
                        FunctionsOrNoFolder);
            }
        }

        /// <summary>
        /// Gets the ASP exection folder
        /// </summary>
        private static string? Remote_ASPExecutionDir
        {
            get
            {
                // Linux example: '/usr/lib/TwinCAT/Functions/TF3520-Analytics-Storage-Provider'.
                // The service, rule-engine, current measurement core and import tool paths all sit
                // below this folder.
                return PathHelper.CombineRemotePath(CurrentRemoteOS, Remote_Tc3FunctionsDir, Remote_ASPFunctionFolder_Name);
            }
        }

        /// <summary>
        /// Gets the service dir
        /// </summary>
        private static string? Remote_ServiceDir
        {
            get
            {
                // Linux example:
                // '/usr/lib/TwinCAT/Functions/TF3520-Analytics-Storage-Provider/Service'.
                return PathHelper.CombineRemotePath(CurrentRemoteOS, Remote_ASPExecutionDir, "Service");
            }
        }

        /// <summary>
        /// Gets the rule engine dir
        /// </summary>
        private static string? Remote_RuleEngineServiceDir
        {
            get
            {
                // Adds 'RuleEngine' below the Service folder; the current measurement core lives
                // inside it.
                return PathHelper.CombineRemotePath(CurrentRemoteOS, Remote_ServiceDir, "RuleEngine");
            }
        }

        /// <summary>
        /// Gets the Additional files dir
        /// </summary>
        private static string? Remote_AdditionalFilesDir
        {
            get
            {
                // Climbs two levels from the boot dir before adding Functions and the folder name.
                // On Linux '/etc/TwinCAT/3.1/Boot' becomes
                // '/etc/TwinCAT/Functions/TF3520-Analytics-Storage-Provider', which differs from
                // the Linux execution dir. On BSD it becomes
                // '/usr/local/etc/TwinCAT/Functions/TF3520-Analytics-Storage-Provider', the same
                // folder as the BSD execution dir.
                return PathHelper.CombineRemotePath(
                            CurrentRemoteOS,
                            Remote_Tc3BootDir,
                            "..",
                            "..",
                            "Functions",
                            RemoteTc3BootDir_ASPFunctionFolder_Name);
            }
        }

        /// <summary>
        /// Gets the config dir
        /// </summary>
        private static string? Remote_ConfigDir
        {
            get
            {
                // Parent of the storage, broker and certificate folders and of the config and
                // connection-parameter files.
                return PathHelper.CombineRemotePath(CurrentRemoteOS, Remote_AdditionalFilesDir, "Configurations");
            }
        }

        /// <summary>
        /// Gets the rule engine settings folder
        /// </summary>
        private static string? Remote_RuleEngineSettingsDir
        {
            get
            {
                // Gives Configurations/RuleEngine/RuleEngineSettings below the additional-files
                // dir.
                return PathHelper.CombineRemotePath(
                    CurrentRemoteOS,
                    Remote_ConfigDir,
                    "RuleEngine",
                     "RuleEngineSettings");
            }
        }

        /// <summary>
        /// Gets the rule engine settings path
        /// </summary>
        private static string? Remote_RuleEngineConfigFile
        {
            get
            {
                // The rule-engine JSON file inside the settings folder above.
                return PathHelper.CombineRemotePath(
                    CurrentRemoteOS,
                    Remote_RuleEngineSettingsDir,
                    "RuleEngineSettings.json");
            }
        }

        /// <summary>
        /// Gets the current measurement path
        /// </summary>
        private static string? Remote_CurrentMeasurementCorePath
        {
            get
            {
                // The Core folder below the rule-engine service dir; the executable is expected in
                // its Bin subfolder.
                return PathHelper.CombineRemotePath(
                    CurrentRemoteOS,
                    Remote_RuleEngineServiceDir,
                    "Core");
            }
        }

        /// <summary>
        /// Gets the path where the active TcMeasurementCore resides
        /// </summary>
        private static string? Remote_CurrentMeasurementSrvExe
        {
            get
            {
                // Linux example:
                // '/usr/lib/TwinCAT/Functions/TF3520-Analytics-Storage-Provider/Service/RuleEngine/Core/Bin/TcMeasurementCore'.
                return PathHelper.CombineRemotePath(
                        CurrentRemoteOS,
                        Remote_CurrentMeasurementCorePath,
                        "Bin",
                        Remote_MeaSrvExeFileName);
            }
        }

        private static string? Remote_MeasurementSrvFunctionsExternalPath
        {
            get
            {
                // Windows uses 'TwinCAT Measurement', with a space, under the Functions dir.
                if (CurrentRemoteOS == RemoteOsFamily.Windows)
                {
                    return PathHelper.CombineRemotePath(
                            CurrentRemoteOS,
                            Remote_Tc3FunctionsDir,
                            "TwinCAT Measurement",
                            "Core");
                }

                if (CurrentRemoteOS == RemoteOsFamily.Linux)
                {
                    // Linux puts 'TwinCATMeasurement' under the execution dir instead of directly
                    // under the Functions dir.
                    return PathHelper.CombineRemotePath(
                                        CurrentRemoteOS,
                                        Remote_ASPExecutionDir,
                                        "TwinCATMeasurement",
                                "Core");
                }

                // Unix, BSD and any other family use 'TwinCATMeasurement' under the Functions dir;
                // an unsupported family throws while resolving that dir.
                return PathHelper.CombineRemotePath(
                            CurrentRemoteOS,
                            Remote_Tc3FunctionsDir,
                            "TwinCATMeasurement",
                            "Core");
            }
        }

        private static string? Remote_MeasurementSrvFunctionsExternalSrvExePath
        {
            get
            {
                // Same Bin and executable layout as Remote_CurrentMeasurementSrvExe, but below the
                // external measurement folder.
                return PathHelper.CombineRemotePath(
                            CurrentRemoteOS,
                            Remote_MeasurementSrvFunctionsExternalPath,
                            "Bin",
                            Remote_MeaSrvExeFileName);
            }
        }

        /// <summary>
        /// Gets the storage folder
        /// </summary>
        private static string? Remote_StorageFolderPath
        {
            get
            {
                // Gives the StorageSettings folder inside Configurations.
                return PathHelper.CombineRemotePath(CurrentRemoteOS, Remote_ConfigDir, StorageFolderName);
            }
        }

        private static string? Remote_DefaultStorageDir
        {
            get
            {
                // DefaultStorage sits next to Configurations, directly under the additional-files
                // dir, not inside Configurations.
                return PathHelper.CombineRemotePath(CurrentRemoteOS, Remote_AdditionalFilesDir, "DefaultStorage");
            }
        }

        /// <summary>
        /// Gets the broker folder
        /// </summary>
        private static string? Remote_BrokerFolderPath
        {
            get
            {
                // Gives the BrokerSettings folder inside Configurations.
                return PathHelper.CombineRemotePath(CurrentRemoteOS, Remote_ConfigDir, sBrokerFolderName);
            }
        }

        /// <summary>
        /// Gets the certificate folder
        /// </summary>
        private static string? Remote_CertificateFolderPath
        {
            get
            {
                // Gives the Certificates folder inside Configurations.
                return PathHelper.CombineRemotePath(CurrentRemoteOS, Remote_ConfigDir, "Certificates");
            }
        }

        /// <summary>
        /// Gets the config file path
        /// </summary>
        private static string? Remote_ConfigFilePath
        {
            get
            {
                // Gives the file named by ConfigFileName inside Configurations.
                return PathHelper.CombineRemotePath(CurrentRemoteOS, Remote_ConfigDir, ConfigFileName);
            }
        }

        /// <summary>
        /// Gets the old config file path
        /// </summary>
        private static string? Remote_OldConfigFilePath
        {
            get
            {
                // CombinePosix collapses the '..', so this resolves to the parent of
                // Configurations, which is the same path as Remote_AdditionalFilesDir and names no
                // file.
                return PathHelper.CombineRemotePath(CurrentRemoteOS, Remote_ConfigDir, "..");
            }
        }

        /// <summary>
        /// Gets the conection params file path
        /// </summary>
        private static string? Remote_ConnParamsFilePath
        {
            get
            {
                // Gives ConnectionParameters.xml inside Configurations.
                return PathHelper.CombineRemotePath(CurrentRemoteOS, Remote_ConfigDir, "ConnectionParameters.xml");
            }
        }

        /// <summary>
        /// Gets the storage check log file path
        /// </summary>
        private static string? Remote_StorageCheckLogFile
        {
            get
            {
                // The Logs folder sits next to Configurations under the additional-files dir.
                return PathHelper.CombineRemotePath(
                    CurrentRemoteOS,
                    Remote_AdditionalFilesDir,
                    "Logs",
                    "StoreCheckLog.txt");
            }
        }

        /// <summary>
        /// Gets the TwinCAT data import temp folder
        /// </summary>
        private static string? Remote_DataImportTempDir
        {
            get
            {
                // Windows, Linux and BSD use fixed roots that depend on neither the install dir
                // nor the registry. Linux leaves out the 'Temp' segment that BSD includes.
                switch (CurrentRemoteOS)
                {
                    case RemoteOsFamily.Windows:
                        {
                            // The base starts with '/C:', so IsWindowsPath is false and the base
                            // is kept as an absolute path. The result is the base followed by
                            // '/Temp/Configurator/DataImport'.
                            return PathHelper.CombineRemotePath(
                                  RemoteOsFamily.Windows,
                                  "/C:/ProgramData/Privalix/TwinCAT/Functions/TF3520-Analytics-StorageProvider",
                                  "Temp/Configurator/DataImport");
                        }

                    case RemoteOsFamily.Linux:
                        {
                            // Gives
                            // '/tmp/TF3520-Analytics-Storage-Provider/Configurator/DataImport'.
                            return PathHelper.CombineRemotePath(
                                  RemoteOsFamily.Linux,
                                  "/tmp/TF3520-Analytics-Storage-Provider",
                                  "Configurator/DataImport");
                        }


                    case RemoteOsFamily.BSD:
                        {
                            // Gives
                            // '/tmp/TF3520-Analytics-Storage-Provider/Temp/Configurator/DataImport'.
                            return PathHelper.CombineRemotePath(
                                  RemoteOsFamily.BSD,
                                  "/tmp/TF3520-Analytics-Storage-Provider",
                                  "Temp/Configurator/DataImport");
                        }

                    // Unix and any other family land here and build below the execution dir. For
                    // Unix this gives
                    // '/usr/local/etc/TwinCAT/Functions/TF3520-Analytics-Storage-Provider/Temp/Configurator/DataImport'.
                    default: return PathHelper.CombineRemotePath(CurrentRemoteOS, Remote_ASPExecutionDir, "Temp", "Configurator", "DataImport");
                }
            }
        }

        /// <summary>
        /// Gets the remote path of the ImportTool.exe
        /// </summary>
        public static string? Remote_DataImportToolExe
        {
            get
            {
                // The '.exe' file name is used for every family; only the folder follows
                // CurrentRemoteOS as last set.
                return PathHelper.CombineRemotePath(CurrentRemoteOS, Remote_ASPExecutionDir, "Tools", "DataImport", "TwinCAT.Analytics.StorageProvider.ImportTool.exe");
            }
        }

        public static string? Remote_DataImportToolDll
        {
            get
            {
                // Same folder as Remote_DataImportToolExe, with the '.dll' name for every family.
                return PathHelper.CombineRemotePath(CurrentRemoteOS, Remote_ASPExecutionDir, "Tools", "DataImport", "TwinCAT.Analytics.StorageProvider.ImportTool.dll");
            }
        }
    }
}
