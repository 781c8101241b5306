using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;

namespace TwinCAT.TypeSystem
{
    /// <summary>
    /// Provides indexed access to the child symbols
    /// </summary>
    /// <seealso cref="TwinCAT.TypeSystem.ISymbol" />
    [EditorBrowsable(EditorBrowsableState.Never)]
    public interface IIndexedAccess
    {

        /// <summary>
        /// Gets the element with the specified indices
        /// </summary>
        /// <param name="indices">The indices.</param>
        bool TryGetElement(int[] indices, [NotNullWhen(true)] out ISymbol? symbol);


        /// <summary>
        /// Gets the element with the specified jagged indices
        /// </summary>
        /// <param name="jaggedIndices">The jagged indices.</param>
        bool TryGetElement(IList<int[]> jaggedIndices, [NotNullWhen(true)] out ISymbol? symbol);

    }
}
