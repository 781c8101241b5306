namespace TwinCAT.Measurement.Engine.Definition;

/// <summary>
/// Constants of the module classes the engine knows.
/// </summary>
public static class Constants
{
    /// <summary>
    /// The class factories of the module classes.
    /// </summary>
    public static class ClassFactory
    {
        private static readonly string[] KNOWN =
        {
            "TcAnalyticsKernel", "TcAnalyticsVision", "TcFilter", "TcCM", "TcCMAdapter", "TcMultiArray", "TcPowerMonitoring", "TcWeighing", "TcMeasKernel",
        };

        public static bool IsKnown(string classFactory) => KNOWN.Contains(classFactory);

        /// <summary>The start of the help topics of the factory's modules.</summary>
        public static string GetHelpString(string classFactory) => classFactory ?? string.Empty;
    }

    /// <summary>
    /// The class ids of module classes that are no longer offered.
    /// </summary>
    public static class ClassId
    {
        private static readonly HashSet<Guid> OBSOLETE = new HashSet<Guid>();

        public static bool IsObsolete(Guid clsid) => OBSOLETE.Contains(clsid);
    }
}
