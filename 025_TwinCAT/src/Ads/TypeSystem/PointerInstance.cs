using TwinCAT.TypeSystem;

namespace TwinCAT.Ads.TypeSystem
{
    /// <summary>
    /// An instance of a pointer type (the pointer value itself; it is not dereferenced).
    /// </summary>
    public class PointerInstance : Symbol, IPointerInstance
    {
        public PointerInstance(string instanceName, string instancePath, uint indexGroup, uint indexOffset, IPointerType dataType, ISymbol? parent, ISymbolFactoryServices factoryServices)
            : base(instanceName, instancePath, indexGroup, indexOffset, dataType, parent, factoryServices)
        {
        }

        public PointerInstance(string instanceName, IPointerType dataType, ISymbol parent, int fieldOffset)
            : base(instanceName, dataType, parent, fieldOffset)
        {
        }

        internal PointerInstance(string instanceName, string instancePath, IPointerType dataType, ISymbol parent, int fieldOffset, ISymbolFactoryServices? factoryServices)
            : base(instanceName, instancePath, dataType, parent, fieldOffset, factoryServices)
        {
        }

        /// <summary>The referenced symbol: none, pointers are not dereferenced here.</summary>
        public ISymbol Reference => null;
    }
}
