using System.ComponentModel;

namespace TwinCAT
{
    /// <summary>
    /// Defines the settings interface for session provision
    /// </summary>
    public interface ISessionSettings
    {
        /// <summary>
        /// Gets or sets the capabilities.
        /// </summary>
        /// <value>
        /// The capabilities.
        /// </value>
        [EditorBrowsable(EditorBrowsableState.Never)]
        AccessCapabilities Capabilities { get; set; }
    }
}
