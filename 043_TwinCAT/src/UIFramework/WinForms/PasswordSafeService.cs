namespace TwinCAT.Security
{
    using TwinCAT.Ads;
    using TwinCAT.PlugInFramework;

    /// <summary>
    /// The host's password safe, registered in the service container as "TwinCAT.PasswordSafe": the stored credentials of
    /// the systems. Views go without it where it is not registered.
    /// </summary>
    public abstract class PasswordSafeService : PlugIn
    {
        /// <summary>Gets the stored credentials of <paramref name="netId"/> (null where there are none).</summary>
        public abstract UserCredentials LookupCredentials(AmsNetId netId);
    }
}
