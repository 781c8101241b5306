using System.Diagnostics.CodeAnalysis;

namespace TwinCAT.TypeSystem
{
    /// <summary>
    /// Interface for a union value
    /// </summary>
    public interface IUnionValue : IValue
    {
        /// <summary>
        /// Attempts to Sets the assigned representation to a managed value or set to default
        /// </summary>
        /// <param name="name">name of the field</param>
        /// <param name="value">value to assign</param>
        /// <returns>true if successful. otherwise, false</returns>
        bool TrySetFieldValue(string name, object value);

        /// <summary>
        /// Tries to get the assigned representation
        /// </summary>
        /// <param name="name">name of the field</param>
        /// <param name="value">resulting value</param>
        /// <returns>True if the current representation is assignable to the field. Otherwise, false.</returns>
        bool TryGetFieldValue(string name, [NotNullWhen(true)] out object value);
    }
}
