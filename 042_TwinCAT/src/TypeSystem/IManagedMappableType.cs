using System;
using System.ComponentModel;

namespace TwinCAT.TypeSystem
{
    /// <summary>
    /// TypeSystem can map the ADS type to a managed type
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public interface IManagedMappableType
    {

        /// <summary>
        /// Gets the managed .NET type
        /// </summary>
        Type ManagedType { get; }
    }
}
