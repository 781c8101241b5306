using System.Diagnostics.CodeAnalysis;

namespace TwinCAT.TypeSystem
{
    /// <summary>
    /// Represents a collection of members
    /// </summary>
    public interface IMemberCollection : IInstanceCollection<IMember>
    {
        /// <summary>
        /// Tries to get a member by name. The out value is non-null only when true is returned.
        /// </summary>
        bool TryGetMember(string memberName, [NotNullWhen(true)] out IMember? symbol);

        /// <summary>
        ///  Gets the calculated size
        /// </summary>
        /// <returns></returns>
        int CalcSize();

        /// <summary>
        /// Gets the static members division
        /// </summary>
        IInstanceCollection<IMember> Statics { get; }

        /// <summary>
        /// Gets the instance members division
        /// </summary>
        IInstanceCollection<IMember> Instances { get; }

    }

}
