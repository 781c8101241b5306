using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;
using TwinCAT.Ads;
namespace TwinCAT.TypeSystem
{
    /// <summary>
    /// Resolves type names
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public interface IDataTypeResolver {

        /// <summary>
        /// Resolves the fully qualified type name into a type
        /// </summary>
        bool TryResolveType(string typeName, [NotNullWhen(true)] out IDataType? type);
        /// <summary>
        /// Asynchronous counterpart of TryResolveType. The outcome is carried in the ResultValue
        /// instead of a bool and an out parameter.
        /// </summary>
        Task<ResultValue<IDataType>> ResolveTypeAsync(string name, CancellationToken cancel);

        /// <summary>
        /// Gets the platform dependent pointer size
        /// </summary>
        int PlatformPointerSize { get; }
    }
}
