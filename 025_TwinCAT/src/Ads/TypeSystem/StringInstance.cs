/*
 * Represents a symbol of a string type. Beyond Symbol it only reports whether the string type has
 * a fixed length. Its value encoding comes from the string type through Instance.ValueEncoding.
 */
using TwinCAT.TypeSystem;

namespace TwinCAT.Ads.TypeSystem
{
    /// <summary>
    /// An instance of a string type.
    /// </summary>
    public class StringInstance : Symbol, IStringInstance
    {
        public StringInstance(string instanceName, string instancePath, uint indexGroup, uint indexOffset, IStringType dataType, ISymbol? parent, ISymbolFactoryServices factoryServices)
            : base(instanceName, instancePath, indexGroup, indexOffset, dataType, parent, factoryServices)
        {
        }

        public StringInstance(string instanceName, IStringType dataType, ISymbol parent, int fieldOffset)
            : base(instanceName, dataType, parent, fieldOffset)
        {
        }

        internal StringInstance(string instanceName, string instancePath, IStringType dataType, ISymbol parent, int fieldOffset, ISymbolFactoryServices? factoryServices)
            : base(instanceName, instancePath, dataType, parent, fieldOffset, factoryServices)
        {
        }

        /// <summary>
        /// Casts on every access; for StringType the answer is always true.
        /// </summary>
        public bool IsFixedLength => ((IStringType)DataType).IsFixedLength;
    }
}
