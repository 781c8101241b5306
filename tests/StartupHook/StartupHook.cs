using System.Reflection;

/// <summary>
/// Runs before Main in the programs the tests start (DOTNET_STARTUP_HOOKS): their installed layout
/// is $TF3520_TESTS_OUT_DIR, through the same ASPDefinitions override the test process sets.
/// </summary>
internal static class StartupHook
{
    public static void Initialize()
    {
        Type.GetType("TwinCAT.Analytics.StorageProvider.Helper.Definitions.ASPDefinitions, TwinCAT.Analytics.StorageProvider")
            ?.GetField("sASPFunctionFolder_NameOverride", BindingFlags.NonPublic | BindingFlags.Static)
            ?.SetValue(null, Environment.GetEnvironmentVariable("TF3520_TESTS_OUT_DIR"));
    }
}
