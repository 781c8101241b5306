using System;

namespace TwinCAT.TypeSystem
{
    /// <summary>
    /// Supports the creation of oversampling elements.
    /// </summary>
    public interface ISymbolFactoryOversampled {

        /// <summary>
        /// Creates the discrete array element for oversampling
        /// </summary>
        /// <returns></returns>
        /// <remarks>Only Array symbols need to filter based on the element type</remarks>
        ISymbol CreateOversamplingElement(ISymbol parent);

    }
}
