/*
 * Represents a symbol of a reference type. Its resolved category, size and types are read straight
 * from the reference type. The constructors match Symbol's root and sub symbol forms.
 */
using TwinCAT.TypeSystem;

namespace TwinCAT.Ads.TypeSystem
{
    /// <summary>
    /// An instance of a reference type.
    /// </summary>
    public class ReferenceInstance : Symbol, IReferenceInstance
    {
        public ReferenceInstance(string instanceName, string instancePath, uint indexGroup, uint indexOffset, IReferenceType dataType, ISymbol? parent, ISymbolFactoryServices factoryServices)
            : base(instanceName, instancePath, indexGroup, indexOffset, dataType, parent, factoryServices)
        {
        }

        public ReferenceInstance(string instanceName, IReferenceType dataType, ISymbol parent, int fieldOffset)
            : base(instanceName, dataType, parent, fieldOffset)
        {
        }

        internal ReferenceInstance(string instanceName, string instancePath, IReferenceType dataType, ISymbol parent, int fieldOffset, ISymbolFactoryServices? factoryServices)
            : base(instanceName, instancePath, dataType, parent, fieldOffset, factoryServices)
        {
        }

        /// <summary>
        /// Casts on every access; the constructors only accept IReferenceType, so the cast holds.
        /// </summary>
        private IReferenceType ReferenceType => (IReferenceType)DataType;

        public DataTypeCategory ResolvedCategory => ReferenceType.ResolvedCategory;

        /// <summary>
        /// Read from the reference type, whereas this instance's own ByteSize is the reference
        /// type's ByteSize.
        /// </summary>
        public int ResolvedByteSize => ReferenceType.ResolvedByteSize;

        public IDataType ReferencedType => ReferenceType.ReferencedType;

        public IDataType ResolvedType => ReferenceType.ResolvedType;
    }
}
