using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;

namespace TwinCAT.TypeSystem
{
    /// <summary>
    ///  Bindable type
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public interface IBindable {
        /// <summary>
        /// Specifies whether the type is resolved for the Binder
        /// </summary>
        bool IsBound { get;}

        /// <summary>
        /// Binds the type
        /// </summary>
        void Bind(IBinder binder);
    }
}
