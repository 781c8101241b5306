using System;
using System.ComponentModel;

namespace TwinCAT.Ads
{
    /// <summary>
    /// Identifies the router state
    /// </summary>
    public enum AmsRouterState
    {
        /// <summary>
        /// The none
        /// </summary>
        None = 0,

        /// <summary>
        /// The router is not working and the ressources are released
        /// </summary>
        Stopped = 1,

        /// <summary>
        /// Obsolete: use stopped instead
        /// </summary>
        [Obsolete("Use AmsRouterState.Stopped instead!")]
        [EditorBrowsable(EditorBrowsableState.Never)]
        Stop = 1,

        /// <summary>
        /// The router is active and prepared to receive ADS requests
        /// </summary>
        Started = 2,

        /// <summary>
        /// Obsolete: Use started instead!
        /// </summary>
        [Obsolete("Use AmsRouterState.Started instead!")]
        [EditorBrowsable(EditorBrowsableState.Never)]
        Start = 2,


        /// <summary>
        /// The router is removed.
        /// </summary>
        Removed = 3,

        /// <summary>
        /// The router has no memory left for the port (its mailbox is full).
        /// </summary>
        NoRouterMemory = 4
    }
}
