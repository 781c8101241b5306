namespace TwinCAT.Ads
{
    /// <summary>
    /// Well known AMS ports.
    /// </summary>
    public enum AmsPort
    {
        None = 0,
        /// <summary>The AMS router itself.</summary>
        Router = 1,
        /// <summary>The license server.</summary>
        LicenseServer = 30,
        Logger = 100,
        R0_IO = 300,
        Tc2_Plc1 = 801,
        Tc2_Plc2 = 811,
        Tc2_Plc3 = 821,
        Tc2_Plc4 = 831,
        /// <summary>The system service.</summary>
        SystemService = 10000,
    }
}
