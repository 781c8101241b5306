using TwinCAT.ValueAccess;

namespace TwinCAT
{
    /// <summary>
    /// Defines the setting for the value factory used to create symbols and types
    /// </summary>
    public interface IValueFactorySettings
    {
        /// <summary>
        /// Gets or sets the value access mode.
        /// </summary>
        /// <value>
        /// The value access mode.
        /// </value>
        ValueAccessMode ValueAccessMode { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to [non cached array elements].
        /// </summary>
        /// <value>
        ///   <c>true</c> if [non cached array elements]; otherwise, <c>false</c>.
        /// </value>
        bool NonCachedArrayElements { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether [expand array values].
        /// </summary>
        /// <value>
        ///   <c>true</c> if [expand array values]; otherwise, <c>false</c>.
        /// </value>
        bool ExpandArrayValues { get; set; }

        /// <summary>
        /// Gets or sets the value creation.
        /// </summary>
        /// <value>
        /// The value creation.
        /// </value>
        ValueCreationModes ValueCreation { get; set; }

        /// <summary>
        /// Gets or sets the value update mode.
        /// </summary>
        /// <value>
        /// The value update mode.
        /// </value>
        ValueUpdateMode ValueUpdateMode { get; set; }
    }
}
