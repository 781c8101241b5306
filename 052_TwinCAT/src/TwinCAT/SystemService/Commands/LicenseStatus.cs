using System;

namespace TwinCAT.SystemService.Commands
{
    /// <summary>
    /// Represents the license status
    /// </summary>
    [Flags]
    public enum LicenseStatus
    {
        /// <summary>
        /// None means no status is selected; All selects both valid and invalid licenses.
        /// </summary>
        None = 0,
        /// <summary>
        /// Represents a valid license
        /// </summary>
        Valid = 1,
        /// <summary>
        /// Represents an invalid license
        /// </summary>
        Invalid = 2,
        /// <summary>
        /// Represents both: a valid and invalid license
        /// </summary>
        All = Valid | Invalid
    }
}
