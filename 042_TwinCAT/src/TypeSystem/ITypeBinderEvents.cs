using System;
using System.ComponentModel;

namespace TwinCAT.TypeSystem
{

    /// <summary>
    /// Exposes the events for generated types and for type names the binder could not resolve.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public interface ITypeBinderEvents {

        /// <summary>
        /// Indicates that the bind operation generated the types
        /// </summary>
        event EventHandler<DataTypeEventArgs> TypesGenerated;

        /// <summary>
        /// Indicates that the binder was unable to resolve a type name
        /// </summary>
        event EventHandler<DataTypeNameEventArgs> TypeResolveError;
    }
}
