using System.ComponentModel;
using TwinCAT.ValueAccess;

namespace TwinCAT.TypeSystem
{
    /// <summary>
    /// Provides the session and raw value accessor used by created symbols.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public interface ISymbolFactoryValueServices {
        /// <summary>
        /// Gets the Session associated with this symbol factory
        /// </summary>
        ISession Session { get; }

        IAccessorRawValue ValueAccessor { get; }
    }
}
