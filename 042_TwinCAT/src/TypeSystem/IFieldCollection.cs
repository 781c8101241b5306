using System.Diagnostics.CodeAnalysis;

namespace TwinCAT.TypeSystem
{
    /// <summary>
    /// Represets a collection of struct fields
    /// </summary>
    public interface IFieldCollection : IInstanceCollection<IField>
    {
        /// <summary>
        /// Tries to get the field by name, non-null only on true.
        /// </summary>
        bool TryGetMember(string fieldName, [NotNullWhen(true)] out IField? symbol);
    }
}
