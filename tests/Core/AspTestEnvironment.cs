using System;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using TwinCAT.Analytics.StorageProvider.Helper.Definitions;

namespace TF3520.Tests.Core
{
    /// <summary>
    /// Before any test runs: the ASP data (settings, logs) goes to a temporary folder through
    /// $TF3520_ASP_DATA_DIR with its marker file, and the installed layout (Service/, Storages/)
    /// is the build's out/ folder, through 003 ASPDefinitions' own folder override.
    /// </summary>
    static class AspTestEnvironment
    {
        public static string DataDir { get; private set; }

        [ModuleInitializer]
        internal static void Init()
        {
            DataDir = Path.Combine(Path.GetTempPath(), "tf3520-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(DataDir);
            File.WriteAllText(Path.Combine(DataDir, ASPDefinitions.DataDirMarkerFileName), ASPDefinitions.DataDirMarkerContent);
            Environment.SetEnvironmentVariable(ASPDefinitions.DataDirEnvironmentVariable, DataDir);
            AppDomain.CurrentDomain.ProcessExit += (s, e) => { try { Directory.Delete(DataDir, true); } catch (IOException) { } };

            string outDir = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "out"));
            typeof(ASPDefinitions).GetField("sASPFunctionFolder_NameOverride", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, outDir);
        }
    }
}
