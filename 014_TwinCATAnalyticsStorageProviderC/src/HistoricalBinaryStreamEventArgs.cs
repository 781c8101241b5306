using System;
using TwinCAT.Analytics.StorageProvider.Communication.Client;

namespace TwinCAT.Analytics.StorageProvider.Communication
{
    /// <summary>
    /// This class is an event argument that contains which client was pushed to the entity
    /// </summary>
    public class HistoricalBinaryStreamEventArgs : EventArgs
    {
        /// <summary>
        /// Creates a new event
        /// </summary>
        /// <param name="sender">Sender of the event</param>
        /// <param name="client">Client</param>
        public HistoricalBinaryStreamEventArgs(string sender, IHistoricalBinaryStreamClient client)
        {
            // The sender string is exposed as Notification.
            Notification = sender;
            // Recorded separately so handlers can test for a missing client without touching
            // Client.
            ClientIsNull = client == null;
            Client = client;
        }

        /// <summary>
        /// Gets the message from the sender of the event
        /// </summary>
        public string Notification { get; }

        /// <summary>
        /// True if the client type is null
        /// </summary>
        public bool ClientIsNull { get; }

        /// <summary>
        /// Gets the client instance that was pushed to the entity
        /// </summary>
        public IHistoricalBinaryStreamClient Client { get; }
    }
}
