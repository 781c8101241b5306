using System;

namespace TwinCAT.Ads.Server
{
    /// <summary>
    /// Event arguments for Server
    /// </summary>
    public class ServerConnectionStateChangedEventArgs : EventArgs
    {
        /// <summary>
        /// Gets the local ams address
        /// </summary>
        public AmsAddress Address { get; }

        /// <summary>
        /// Gets the new ConnectionState
        /// </summary>
        public ServerConnectionState State { get; }

        /// <summary>
        /// ServerStateChangedEventArgs CTor
        /// </summary>
        /// <param name="address"></param>
        /// <param name="state"></param>
        public ServerConnectionStateChangedEventArgs(AmsAddress address, ServerConnectionState state)
        {
            // Both values are fixed at construction. The address is stored as given, and neither
            // argument is checked for null.
            Address = address;
            State = state;
        }
    }
}
