namespace TwinCAT.Analytics.StorageProvider.Settings
{
    /// <summary>
    /// A interface to describe settings to communicate with the Analytics Storage Provider
    /// </summary>
    public interface IASPCommunicationSettings
    {
        /// <summary>
        /// true if the current instance acts as master instance (acts as registry entry master),
        /// false if the current instance acts as cooperative instance (periodically updates the registry entry of the master instance).
        /// </summary>
        bool IsMaster { get; }

        /// <summary>
        /// The Name of the instance.
        /// </summary>
        string Alias { get; }
    }
}
