using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;

namespace TwinCAT.TypeSystem
{

    /// <summary>
    ///  Bindable type with additional methods
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public interface IBindable2 : IBindable {

        /// <summary>
        /// Specifies whether the type is resolved for the Binder
        /// </summary>
        bool IsBindingResolved(bool recurse);

        /// <summary>
        /// Resolves the types with the binder
        /// </summary>
        Task<bool> ResolveWithBinderAsync(bool recurse, IBinder binder, CancellationToken cancel);

        /// <summary>
        /// Resolves the types with the binder synchronously
        /// </summary>
        bool ResolveWithBinder(bool recurse, IBinder binder);
    }
}
