namespace TwinCAT.Analytics.StorageProvider.InternalComm.Helper
{
    public static partial class Enums
    {
    /// <summary>
    /// Communication type as defined in the corresponding communication configuration
    /// </summary>
    public enum CommunicationType
    {
        /// <summary>
        /// No information about the expected communication type
        /// </summary>
        None,

        /// <summary>
        /// Use the broker that is part of the same storage instance to communicate
        /// </summary>
        InternalMQTTBroker
    }
}
}
