/*
 * Extends the base client with discovery of storage-provider instances. Found clients are reported
 * through a receive event and a list-changed event, are optionally held in StorageProviderClients
 * depending on StoreClientsInList, and can be looked up by topic or provider GUID.
 */
using TwinCAT.Analytics.StorageProvider.Communication.Client;

namespace TwinCAT.Analytics.StorageProvider.Communication.Provider
{
    public interface ITcAlyStorageProviderInstanceProvider : ITcIoTClientBase
    {
        #region Events

        event EventHandler<StorageProviderInstanceClientEventArgs>? AnalyticsStorageProviderClient_Receive;

        event EventHandler? AnalyticsStorageProviderClientListChanged;

        #endregion Events

        #region Properties

        Guid ProviderGuid { get; set; }

        int MainTopicIterations { get; set; }

        /// <summary>
        /// Nullable, so callers must handle null instead of assuming the list exists.
        /// </summary>
        List<ITcAlyStorageProviderInstanceClient>? StorageProviderClients { get; }

        bool StoreClientsInList { get; set; }

        #endregion

        #region Methods

        /// <summary>
        /// Add/remove pair for the search-topic subscriptions; neither returns a status.
        /// </summary>
        void AddNotificationToSearchTopics();

        void DeleteNotificationToSearchTopics();

        /// <summary>
        /// Both lookups return a nullable client, so callers must handle the no-match case.
        /// </summary>
        ITcAlyStorageProviderInstanceClient? FindAlySPInstanceByTopic(string topic);

        ITcAlyStorageProviderInstanceClient? FindAlySPInstanceByProviderGuid(Guid providerGuid);

        #endregion Methods
    }
}
