using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace TwinCAT.TypeSystem
{
    /// <summary>
    /// An instance of a value as array
    /// </summary>
    public interface IArrayValue : IValue
    {

        /// <summary>
        /// Sets the index values
        /// </summary>
        bool TrySetIndexValue(object[] indexes, object value);

        /// <summary>
        /// Tries to get the elements of the array
        /// </summary>
        bool TryGetArrayElementValues([NotNullWhen(true)] out IEnumerable<object>? elementValues);
        /// <summary>
        /// Gets a single element value by its indices. The value is non-null only when the method
        /// returns true.
        /// </summary>
        bool TryGetIndexValue(int[] indices, [NotNullWhen(true)] out object? value);
    }
}
