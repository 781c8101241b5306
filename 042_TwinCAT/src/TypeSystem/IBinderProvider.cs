using System;
using System.ComponentModel;

namespace TwinCAT.TypeSystem
{
    /// <summary>
    /// Object provides a type binder
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public interface IBinderProvider
    {

        /// <summary>
        /// Gets the type binder
        /// </summary>
        IBinder Binder { get; }
    }
}
