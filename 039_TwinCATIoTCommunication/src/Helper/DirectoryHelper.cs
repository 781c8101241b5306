using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace TwinCAT.IoT.Communication.Helper;
internal static class DirectoryHelper
{
    /// <summary>
    /// Enumerate all directories on a TwinCAT engineering or runtime system that might contain XTI symbol meta information.
    /// </summary>
    internal static IEnumerable<string> TcBaseTypesFolder()
    {
        // Yield order is Config\Io, then build folders with the newest version first, then the
        // Analytics Workbench folder. The application base directory always comes last, even when
        // the variable is unset. Config\Io is yielded without an existence check, unlike the build
        // folders.
        string twincatDir = Environment.GetEnvironmentVariable("TWINCAT3DIR");
        if (twincatDir != null)
        {
            // XaeSetup and TcRteInstall place some XML type info files here.
            yield return Path.Combine(twincatDir, @"Config\Io");

            foreach (string buildFolder in BuildFolders(twincatDir))
            {
                string sysmanIoFolder = Path.Combine(buildFolder, "Config", "Io");
                if (Directory.Exists(sysmanIoFolder))
                {
                    // XaeSetup places some XML type info files here, when a System Manager (TMC Editor?) is installed.
                    yield return sysmanIoFolder;
                }
            }

            yield return Path.Combine(twincatDir, @"..\Functions\TE3500-Analytics-Workbench");
        }
        yield return AppDomain.CurrentDomain.BaseDirectory;
    }

    internal static bool TryGetCommonComServer(out string commoncomserver)
    {
        try
        {
            string twincatDir = Environment.GetEnvironmentVariable("TWINCAT3DIR");

            if (string.IsNullOrEmpty(twincatDir))
            {
                commoncomserver = null;
                return false;
            }

            // cut the Nuget/x64 subdirectory
            DirectoryInfo twincatDirectory = new DirectoryInfo(twincatDir);
            // CommonComServer is taken as a sibling of the TWINCAT3DIR folder, and the path is not
            // checked for existence. A root directory has no Parent, and the resulting exception
            // ends in the catch returning false.
            string twincatInstallFolder = twincatDirectory.Parent.FullName;

            commoncomserver = Path.Combine(twincatInstallFolder, @"CommonComServer");

            return true;
        }
        catch (Exception)
        {
            commoncomserver = null;
            return false;
        }
    }
    internal static IEnumerable<string> BuildFolders(string twincatDir)
    {
        return SystemManagerFolders(twincatDir).Select(x => x.Item1);
    }
    public static IEnumerable<Tuple<string, Version>> SystemManagerFolders(string twincatDir)
    {
        // Newest build version first.
        return SystemManagerFoldersUnsorted(twincatDir)
            .OrderByDescending(x => x.Item2);
    }
    private static IEnumerable<Tuple<string, Version>> SystemManagerFoldersUnsorted(string twincatDir)
    {
        // Resolve base path of System Manager folders.
        string sysManBaseFolder = Path.Combine(twincatDir, "Components", "Base");
        // A missing base folder yields nothing.
        if (!Directory.Exists(sysManBaseFolder))
            yield break;

        // Find all System Manager folders.
        foreach (var folder in Directory.EnumerateDirectories(sysManBaseFolder, "Build_*"))
        {
            // Parse version number in folder name.
            var folderName = System.IO.Path.GetFileName(folder);

            // "Build_" is 6 characters. The rest must parse as a Version, which needs at least two
            // components, so "Build_4024.12" yields 4024.12 while "Build_4024" is skipped.
            if (folderName.Length > 6 && Version.TryParse(folderName.Substring(6, folderName.Length - 6), out var version))
                yield return new Tuple<string, Version>(folder, version);
        }
    }
}
