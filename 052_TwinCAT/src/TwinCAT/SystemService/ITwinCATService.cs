using System;
using System.ServiceProcess;

namespace TwinCAT.SystemService {
    /// <summary>
    /// Status is exposed both as a bool and as a ServiceControllerStatus.
    /// ServiceAvailabilityChanged carries plain EventArgs, so handlers must re-read
    /// IsServiceRunning or ServiceState to learn the new state.
    /// </summary>
    public interface ITwinCATService {
        /// <summary>
        /// is raised when the service availability state changed
        /// </summary>
        event EventHandler ServiceAvailabilityChanged;

        /// <summary>
        /// is raised when the service status has changed
        /// </summary>
        event EventHandler<ServiceStatusChangedEventArgs> ServiceStatusChanged;

        /// <summary>
        /// Gets a value indicating whether the system service is running currently
        /// </summary>
        bool IsServiceRunning { get; }

        /// <summary>
        /// Gets a ServiceControllerStatus enum indicating the service state
        /// </summary>
        ServiceControllerStatus ServiceState { get; }

        /// <summary>
        /// Gets a value indicating whether the Twincat system service
        /// is a user mode service
        /// </summary>
        bool IsUserModeSystemService { get; }

        /// <summary>
        /// An automatically started service can not be started manually as long
        /// as the state has not changed.
        /// Within a given timespan (e.g. the adjusted PowerMode Setting)
        /// the service is excluded from manual reset.
        /// </summary>
        void EnsureServiceRunning();
    }

    /// <summary>
    /// The values are explicit, so code that stores or compares them as numbers keeps working only
    /// if existing members are never renumbered.
    /// </summary>
    public enum PingStrategy {
        IP = 0x00,
        HostName = 0x01,
        IPOrHostName = 0x02,
        Ads = 0x03
    }
}
