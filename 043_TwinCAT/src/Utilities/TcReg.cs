using System;
using System.IO;
using Microsoft.Win32;

namespace TwinCAT.Utilities
{
    /// <summary>
    /// Registry keys and values of the local installation (Windows registry, HKEY_LOCAL_MACHINE). On other
    /// systems the registry is not there: the reads throw <see cref="PlatformNotSupportedException"/>.
    /// </summary>
    public static class TcReg
    {
        /// <summary>Key of the installation (as 003 ASPDefinitions.RegPathTwinCAT31 reads it).</summary>
        public const string KeyNamePath = @"SOFTWARE\Privalix\TwinCAT3\3.1";

        /// <summary>Key of the PLC runtime systems (value NumberOfRunTimeSystems).</summary>
        public const string KeyNamePathPlc = KeyNamePath + @"\Plc";

        /// <summary>Key of the static routes, one sub key a route (values AmsNetId, Address, TransportType).</summary>
        public const string PathRemote = KeyNamePath + @"\Remote";

        /// <summary>Key of the older (TwinCAT 2) installation.</summary>
        public const string KeyNamePathTc2 = @"SOFTWARE\Privalix\TwinCAT";

        /// <summary>The installation folder (value InstallDir), null if not installed.</summary>
        public static string? TwinCATPath => Registry.LocalMachine.OpenSubKey(KeyNamePath)?.GetValue("InstallDir") as string;

        /// <summary>Finds the folder and version of the older (TwinCAT 2) installation.</summary>
        public static bool TryGetTwinCAT2Path(out string? path, out Version? version)
        {
            using var key = Registry.LocalMachine.OpenSubKey(KeyNamePathTc2);
            path = key?.GetValue("InstallDir") as string;
            version = Version.TryParse(key?.GetValue("Version") as string, out var v) ? v : null;
            return path != null;
        }

        /// <summary>Finds the folder of the information system (the help), below the installation.</summary>
        public static bool TryGetInformationSystemPath(out string? path)
        {
            var root = TwinCATPath;
            path = root == null ? null : Path.Combine(root, "Infosystem");
            return path != null && Directory.Exists(path);
        }

        /// <summary>The executable of the system service (the Windows service's ImagePath) of a sub system.</summary>
        public static string? GetSystemServiceImagePath(TwinCATSubSystemType subSystem)
        {
            var service = (subSystem & TwinCATSubSystemType.MaskTc2) != 0 ? "TcSysSrv" : "TcSysSrv3";
            var imagePath = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + service)?.GetValue("ImagePath") as string;
            return imagePath?.Trim('"');
        }
    }

    /// <summary>Paths of the local installation and its tools, from <see cref="TcReg"/>.</summary>
    public static class TcPath
    {
        /// <summary>The installation folder.</summary>
        public static string? LocalInstallationPath => TcReg.TwinCATPath;

        /// <summary>The PLC programming tool of the older installation, empty if not found.</summary>
        public static string PlcControlPath => tc2Tool(@"Plc\TwinCAT PLC Control.exe");

        /// <summary>The System Manager of the older installation, empty if not found.</summary>
        public static string SystemManagerPath => tc2Tool(@"Io\TCatSysManager.exe");

        private static string tc2Tool(string relativePath)
        {
            var path = TcReg.TryGetTwinCAT2Path(out var root, out _) ? Path.Combine(root!, relativePath) : null;
            return path != null && File.Exists(path) ? path : string.Empty;
        }
    }

    /// <summary>The tools a product version installs (their names are the version file's application ids).</summary>
    public enum ApplicationID
    {
        SystemManager,
        PlcControl
    }
}
