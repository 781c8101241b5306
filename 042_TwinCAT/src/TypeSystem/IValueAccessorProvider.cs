using TwinCAT.ValueAccess;

namespace TwinCAT.TypeSystem
{

    /// <summary>
    /// Provides a value access interface trough the <see cref="Symbol"/> instance.
    /// </summary>
    public interface IValueAccessorProvider
    {

        /// <summary>
        /// Gets the <see cref="IAccessorRawValue"/> connected with the <see cref="Symbol"/>
        /// </summary>
        IAccessorRawValue ValueAccessor { get; }

    }
}
