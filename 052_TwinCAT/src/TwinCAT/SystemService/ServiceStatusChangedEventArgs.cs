/*
 * Event data holding the service controller status of the system service before and after a
 * change.
 */
using System;
using System.ServiceProcess;

namespace TwinCAT.SystemService
{
    /// <summary>
    /// The status of the system service changed.
    /// </summary>
    public class ServiceStatusChangedEventArgs : EventArgs
    {
        /// <summary>
        /// The new state comes first, then the old one.
        /// </summary>
        public ServiceStatusChangedEventArgs(ServiceControllerStatus newState, ServiceControllerStatus oldState)
        {
            NewState = newState;
            OldState = oldState;
        }

        public ServiceControllerStatus NewState { get; }

        public ServiceControllerStatus OldState { get; }
    }
}
