using System.Diagnostics.CodeAnalysis;

namespace TwinCAT.TypeSystem
{
    /// <summary>
    /// An instance of a value as struct
    /// </summary>
    public interface IStructValue : IValue
    {

        /// <summary>
        /// Sets the value of the named member.
        /// </summary>
        bool TrySetMemberValue(string name, object value);
        /// <summary>
        /// The out value is non-null only when true is returned.
        /// </summary>
        bool TryGetMemberValue(string name, [NotNullWhen(true)] out object? value);
    }
}
